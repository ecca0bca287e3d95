/*
 * Init-only batch execution settings; by default at most six operations per batch and eight
 * batches, with every flag enabled.
 */
namespace GarneTo.Api.Core.Agent.Patching.Engine.Batching;

public sealed class PatchBatchExecutionOptions
{
    public int MaxOperationsPerBatch { get; init; } = 6;

    public int MaxBatches { get; init; } = 8;

    public bool StopOnUnsafeBatch { get; init; } = true;

    public bool AllowPartialPreview { get; init; } = true;

    public bool RequireCoveragePerBatch { get; init; } = true;
}
