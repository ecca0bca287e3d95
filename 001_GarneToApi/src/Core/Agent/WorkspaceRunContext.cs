/*
 * Progress snapshot of a workspace run: label, stage, optional target path, scope files, and
 * current and total steps. UpdatedAtUtc is the UTC time at construction unless it is set.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class WorkspaceRunContext
{
    public string TaskLabel { get; init; } = string.Empty;

    public string Stage { get; init; } = string.Empty;

    public string? TargetPath { get; init; }

    public IReadOnlyList<string> ScopeFiles { get; init; } = Array.Empty<string>();

    public int CurrentStep { get; init; }

    public int TotalSteps { get; init; }

    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
