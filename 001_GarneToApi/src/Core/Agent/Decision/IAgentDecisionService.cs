/*
 * Turns a decision JSON string into an agent decision for the session; destructive approval
 * defaults to false.
 */
using GarneTo.Api.Core.Agent.Runtime;

namespace GarneTo.Api.Core.Agent.Decision;

public interface IAgentDecisionService
{
    AgentDecision ResolveNextActionFromJson(
        string decisionJson,
        AgentSessionState state,
        int retryCount,
        bool destructiveApprovalGranted = false);
}
