namespace GarneTo.Api.Core.Agent.Git;

/// <summary>
/// What a repository looks like right now: its branch, upstream and how far they differ, and the
/// paths with uncommitted changes.
/// </summary>
public sealed record GitRepositoryState
{
    public bool IsRepository { get; init; }

    public string? Branch { get; init; }

    public string? Upstream { get; init; }

    public int Ahead { get; init; }

    public int Behind { get; init; }

    public IReadOnlyList<string> ChangedPaths { get; init; } = Array.Empty<string>();

    public bool IsClean => ChangedPaths.Count == 0;
}
