/*
 * Holds the outcome of one patch batch as an immutable object whose init-only properties are set
 * once in an object initializer. Every non-nullable string and list has an empty default, so
 * readers never get null from them.
 */
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Patching.Planning;

namespace GarneTo.Api.Core.Agent.Patching.Engine.Batching;

public sealed class PatchBatchResult
{
    public string TargetPath { get; init; } = string.Empty;
    public int BatchIndex { get; init; }
    /// <summary>
    /// An omitted initializer leaves an empty array, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<ChangePlanOperation> BatchOperations { get; init; } = Array.Empty<ChangePlanOperation>();
    public string OriginalHash { get; init; } = string.Empty;
    public string InputContentHash { get; init; } = string.Empty;
    public string OutputContentHash { get; init; } = string.Empty;
    public string InputContent { get; init; } = string.Empty;
    public string OutputContent { get; init; } = string.Empty;
    /// <summary>
    /// Success and Partial are separate flags, and nothing here stops both from being true.
    /// </summary>
    public bool Success { get; init; }
    public bool Partial { get; init; }
    public IReadOnlyList<ChangePlanOperation> CompletedOperations { get; init; } = Array.Empty<ChangePlanOperation>();
    public IReadOnlyList<ChangePlanOperation> PendingOperations { get; init; } = Array.Empty<ChangePlanOperation>();
    /// <summary>
    /// These nullable members have no default, so each stays null unless an initializer sets it.
    /// </summary>
    public PatchStrategy? Strategy { get; init; }
    public IReadOnlyList<PatchStrategyAttempt> StrategyAttempts { get; init; } = Array.Empty<PatchStrategyAttempt>();
    public PatchCoverageReport? CoverageReport { get; init; }
    public AgentFailureType? FailureType { get; init; }
    public string? FailureMessage { get; init; }
}
