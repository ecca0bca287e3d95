/*
 * Exercises a behaviour probe input against the given source paths within a budget, with an
 * onStream callback for agent events, returning a BehaviourProofResult.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Verification;

public interface IBehaviourProofService
{
    Task<BehaviourProofResult> ExerciseAsync(
        BehaviourProbeInput input,
        AgentRequest request,
        IReadOnlyList<string> sourcePaths,
        BehaviourProbeBudget budget,
        Func<AgentStreamEvent, Task> onStream,
        CancellationToken token);
}
