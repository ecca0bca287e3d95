/*
 * Declares the contract for running one behaviour proof: from probe input, request, source paths
 * and a shared budget, it streams events and returns a step, an optional markdown conclusion and
 * the executed plan.
 */
using System.Threading;
using System.Threading.Tasks;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Verification;

public interface IBehaviourProofService
{
    Task<BehaviourProofResult> ExerciseAsync(BehaviourProbeInput input, AgentRequest request,
        IReadOnlyList<string> sourcePaths, BehaviourProbeBudget budget,
        Func<AgentStreamEvent, Task> onStream, CancellationToken token);
}

public sealed record BehaviourProofResult(ProofStep Step, string? ConclusionMarkdown)
{
    public BehaviourProbePlan? ExecutedProbe { get; init; }
}
