/*
 * Saves plans and fetches one by id, or the latest one by session.
 */
namespace GarneTo.Api.Core.Agent.Planning;

public interface IAgentPlanStore
{
    void Save(AgentPlan plan);

    AgentPlan? TryGet(string planId);

    AgentPlan? TryGetLatestBySession(string sessionId, string? workspaceRoot);
}
