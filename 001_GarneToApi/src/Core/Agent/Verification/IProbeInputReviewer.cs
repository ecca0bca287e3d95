/*
 * Reviews a probe input against its plan and proof step for a request, returning a
 * ProbeInputReview; the token cancels the review.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Verification;

public interface IProbeInputReviewer
{
    Task<ProbeInputReview> ReviewAsync(
        BehaviourProbeInput input,
        BehaviourProbePlan plan,
        ProofStep proof,
        AgentRequest request,
        CancellationToken token);
}
