/*
 * Checks a proposed agent decision against session state, retry count and whether destructive
 * approval was given.
 */
using GarneTo.Api.Core.Agent.Runtime;

namespace GarneTo.Api.Core.Agent.Decision;

public interface IAgentDecisionGuard
{
    AgentDecisionResult Validate(
        AgentDecisionProposal proposal,
        AgentSessionState state,
        int retryCount,
        bool destructiveApprovalGranted);
}
