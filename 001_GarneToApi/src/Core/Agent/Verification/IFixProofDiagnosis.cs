/*
 * Turns fix-proof evidence plus the agent request into a FixProofVerdict, asynchronously and
 * cancellably.
 */
using GarneTo.Api.Contracts;

namespace GarneTo.Api.Core.Agent.Verification;

public interface IFixProofDiagnosis
{
    Task<FixProofVerdict> DiagnoseAsync(
        FixProofEvidence evidence,
        AgentRequest agentRequest,
        CancellationToken cancellationToken);
}
