/*
 * Executes a change plan in batches from a base patch intent, optionally sending progress events
 * through onStream.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Patching.Planning;

namespace GarneTo.Api.Core.Agent.Patching.Engine.Batching;

public interface IPatchBatchExecutor
{
    Task<PatchBatchExecutionResult> ExecuteAsync(
        PatchIntent baseIntent,
        ChangePlan changePlan,
        CancellationToken cancellationToken,
        Func<AgentStreamEvent, Task>? onStream = null);
}
