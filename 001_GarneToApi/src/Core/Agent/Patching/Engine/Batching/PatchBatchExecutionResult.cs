/*
 * Immutable outcome of running batches for one target path: original and final proposed content
 * with their hashes, the unified diff and its stats, per-batch results, and which plan operations
 * completed or stayed pending.
 */
using GarneTo.Api.Core.Agent.Patching.Planning;
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Patching.Engine.Batching;

public sealed class PatchBatchExecutionResult
{
    public bool Success { get; init; }

    /// <summary>
    /// Partial is a separate flag from Success, and FailureType is nullable and stays null unless
    /// set.
    /// </summary>
    public bool Partial { get; init; }

    public AgentFailureType? FailureType { get; init; }

    /// <summary>
    /// Every string and collection member defaults to an empty value rather than null, so a result
    /// with unset members can be read without null checks.
    /// </summary>
    public string TargetPath { get; init; } = string.Empty;

    public string OriginalContent { get; init; } = string.Empty;

    public string FinalProposedContent { get; init; } = string.Empty;

    public string OriginalHash { get; init; } = string.Empty;

    public string FinalProposedHash { get; init; } = string.Empty;

    public string UnifiedDiff { get; init; } = string.Empty;

    public DiffStats DiffStats { get; init; } = new();

    public IReadOnlyList<PatchBatchResult> BatchResults { get; init; } = Array.Empty<PatchBatchResult>();

    public IReadOnlyList<ChangePlanOperation> CompletedOperations { get; init; } = Array.Empty<ChangePlanOperation>();

    public IReadOnlyList<ChangePlanOperation> PendingOperations { get; init; } = Array.Empty<ChangePlanOperation>();

    public PatchCoverageReport FinalCoverageReport { get; init; } = new();

    public string ResponseStatus { get; init; } = string.Empty;

    public string UserVisibleMessage { get; init; } = string.Empty;

    public IReadOnlyList<PatchFileResult> FileResults { get; init; } = Array.Empty<PatchFileResult>();
}
