/*
 * Parses an agent request into an AgentIntent synchronously.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface IIntentParser
{
    AgentIntent Parse(AgentRequest request);
}
