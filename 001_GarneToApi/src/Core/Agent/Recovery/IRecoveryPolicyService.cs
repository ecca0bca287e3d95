/*
 * Decides recovery from a failure and the number of earlier attempts at it.
 */
namespace GarneTo.Api.Core.Agent.Recovery;

public interface IRecoveryPolicyService
{
    RecoveryDecision Decide(
        AgentFailureDetails failure,
        int priorAttemptsForFailure);
}
