namespace GarneTo.Api.Core.Agent.Patching.Engine.Batching;

/// <summary>
/// The combined preview of one file touched by a batched run.
/// </summary>
public sealed class PatchFileResult
{
    public string TargetPath { get; init; } = string.Empty;

    public string OriginalContent { get; init; } = string.Empty;

    public string OriginalHash { get; init; } = string.Empty;

    public string ProposedContent { get; init; } = string.Empty;

    public string ProposedHash { get; init; } = string.Empty;

    public string UnifiedDiff { get; init; } = string.Empty;
}
