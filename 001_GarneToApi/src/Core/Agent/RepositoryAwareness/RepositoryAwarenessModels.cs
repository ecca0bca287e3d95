/*
 * Immutable, init-only records describe a repository scan, with area, project and entry point
 * summaries nested as lists inside one snapshot. Every string defaults to empty and every list to
 * an empty array, so an object built without some values still has no null members.
 */
namespace GarneTo.Api.Core.Agent.RepositoryAwareness;

public sealed record RepositoryInvestigationSnapshot
{
    public string RootPath { get; init; } = string.Empty;
    /// <summary>
    /// Left unset, this is default(DateTimeOffset), the minimum value with zero offset, not the
    /// time the record was created.
    /// </summary>
    public DateTimeOffset GeneratedAtUtc { get; init; }
    public int TotalFiles { get; init; }
    public int TotalProjects { get; init; }
    public IReadOnlyList<string> Languages { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> TopLevelDirectories { get; init; } = Array.Empty<string>();
    public IReadOnlyList<RepositoryEntryPointSummary> EntryPoints { get; init; } = Array.Empty<RepositoryEntryPointSummary>();
    public IReadOnlyList<RepositoryArchitectureAreaSummary> Areas { get; init; } = Array.Empty<RepositoryArchitectureAreaSummary>();
    public IReadOnlyList<string> HighValueFiles { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Record equality compares list properties by reference, so two snapshots whose lists hold
    /// equal items in separate list instances are not equal.
    /// </summary>
    public IReadOnlyList<RepositoryProjectSummary> Projects { get; init; } = Array.Empty<RepositoryProjectSummary>();
}

public sealed record RepositoryEntryPointSummary
{
    public string FilePath { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string EntryPointType { get; init; } = string.Empty;
}

public sealed record RepositoryProjectSummary
{
    public string ProjectPath { get; init; } = string.Empty;
    public string ProjectName { get; init; } = string.Empty;
    public IReadOnlyList<string> TargetFrameworks { get; init; } = Array.Empty<string>();
}

public sealed record RepositoryArchitectureAreaSummary
{
    public string AreaKey { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to zero when not set; nothing here orders areas or bounds this value.
    /// </summary>
    public int Priority { get; init; }
    public IReadOnlyList<string> CandidateFiles { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> EvidenceHints { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> CoverageSignals { get; init; } = Array.Empty<string>();
    public bool HasEntryPoint { get; init; }
    public string Reason { get; init; } = string.Empty;
}
