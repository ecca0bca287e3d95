namespace GarneTo.Api.Core.Agent.Git;

/// <summary>
/// Snapshot of the repository state a Git plan is grounded against.
/// </summary>
public sealed record GitRepositoryContext
{
    public string CurrentBranch { get; init; } = string.Empty;
    /// <summary>
    /// Presumably raw git status porcelain text, kept unparsed for grounding the plan.
    /// </summary>
    public string StatusPorcelain { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to false, so plans involving push or pull must not assume a remote.
    /// </summary>
    public bool HasRemote { get; init; }
    public string RecentLog { get; init; } = string.Empty;
    public string References { get; init; } = string.Empty;
}
