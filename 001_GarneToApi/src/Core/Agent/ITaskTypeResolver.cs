/*
 * Resolves a TaskType from the raw request and its parsed intent.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface ITaskTypeResolver
{
    TaskType Resolve(AgentRequest request, AgentIntent intent);
}
