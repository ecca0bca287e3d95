/*
 * Holds what patch planning hands back. PatchPlan carries the target file's paths, original hash
 * and content, the chosen strategy and its operations, while PatchPlanResult pairs an optional
 * plan with a success flag, failure details and the strategy attempts made.
 */
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Patching.Engine;

public sealed class PatchPlan
{
    public string PatchId { get; init; } = string.Empty;

    public string WorkspaceRoot { get; init; } = string.Empty;

    public string TargetPath { get; init; } = string.Empty;

    public string AbsolutePath { get; init; } = string.Empty;

    public string OriginalHash { get; init; } = string.Empty;

    public string OriginalContent { get; init; } = string.Empty;

    public PatchStrategy? Strategy { get; init; }

    public IReadOnlyList<PatchOperation> Operations { get; init; } = Array.Empty<PatchOperation>();

    public bool RequiresApproval { get; init; }

    public string Reason { get; init; } = string.Empty;

    public bool IsDeterministic { get; init; }

    public string? FailureMessage { get; init; }
}

public sealed class PatchPlanResult
{
    public bool Success { get; init; }

    /// <summary>
    /// Success is a separate flag, and nothing here ties it to Plan being set, so check Success
    /// rather than relying on Plan alone.
    /// </summary>
    public PatchPlan? Plan { get; init; }

    public AgentFailureType? FailureType { get; init; }

    public string? FailureMessage { get; init; }

    /// <summary>
    /// Defaults to an empty array, so callers can enumerate attempts without a null check.
    /// </summary>
    public IReadOnlyList<PatchStrategyAttempt> Attempts { get; init; } = Array.Empty<PatchStrategyAttempt>();

    public string? UserVisibleMessage { get; init; }
}
