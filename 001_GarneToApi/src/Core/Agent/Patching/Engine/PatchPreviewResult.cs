/*
 * Holds the result of previewing a patch on one target file as init-only properties: the original
 * and proposed text with their hashes, a unified diff, the strategy used, whether the file was
 * written and the patch validated, and failure details.
 */
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Patching.Engine;

public sealed class PatchPreviewResult
{
    public bool Success { get; init; }

    public string PatchId { get; init; } = string.Empty;

    public string TargetPath { get; init; } = string.Empty;

    public string OriginalHash { get; init; } = string.Empty;

    public string OriginalContent { get; init; } = string.Empty;

    public string ProposedHash { get; init; } = string.Empty;

    public string ProposedContent { get; init; } = string.Empty;

    public string UnifiedDiff { get; init; } = string.Empty;

    public PatchStrategy? Strategy { get; init; }

    public bool FileWritten { get; init; }

    public bool PatchValidated { get; init; }

    public AgentFailureType? FailureType { get; init; }

    public string? FailureMessage { get; init; }

    public string? UserVisibleMessage { get; init; }
}
