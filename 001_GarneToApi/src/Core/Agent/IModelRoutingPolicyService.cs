/*
 * Returns a model identifier string for a structured prompt and an intent.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface IModelRoutingPolicyService
{
    string SelectModel(StructuredPrompt prompt, AgentIntent intent);
}
