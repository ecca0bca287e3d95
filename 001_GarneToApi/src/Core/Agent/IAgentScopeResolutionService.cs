/*
 * Turns a scope resolution request into an agent scope decision.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface IAgentScopeResolutionService
{
    AgentScopeDecision Resolve(GarneTo.Api.Contracts.Models.AgentScopeResolutionRequest request);
}
