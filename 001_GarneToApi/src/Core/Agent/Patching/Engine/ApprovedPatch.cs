namespace GarneTo.Api.Core.Agent.Patching.Engine;

/// <summary>
/// A previewed patch the user approved: the proposed content is written only while the file still
/// hashes to OriginalHash.
/// </summary>
public sealed class ApprovedPatch
{
    public string TaskId { get; init; } = string.Empty;

    public string ApprovalId { get; init; } = string.Empty;

    public string PatchId { get; init; } = string.Empty;

    public string WorkspaceRoot { get; init; } = string.Empty;

    public string TargetPath { get; init; } = string.Empty;

    public string OriginalHash { get; init; } = string.Empty;

    public string? ProposedHash { get; init; }

    public string? ProposedContent { get; init; }

    public string? Diff { get; init; }
}
