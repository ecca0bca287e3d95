/*
 * Immutable description of one batch of change-plan operations for a single target path, holding
 * its position among the batches, whether it needs an LLM, and a reason.
 */
using GarneTo.Api.Core.Agent.Patching.Planning;

namespace GarneTo.Api.Core.Agent.Patching.Engine.Batching;

public sealed class PatchBatch
{
    public int BatchIndex { get; init; }

    public int TotalBatches { get; init; }

    public bool RequiresLlm { get; init; }

    public bool IsDeterministicPreferred { get; init; }

    public string TargetPath { get; init; } = string.Empty;

    public IReadOnlyList<ChangePlanOperation> Operations { get; init; } = Array.Empty<ChangePlanOperation>();

    public string Reason { get; init; } = string.Empty;
}
