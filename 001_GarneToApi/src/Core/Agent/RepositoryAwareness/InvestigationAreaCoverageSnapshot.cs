namespace GarneTo.Api.Core.Agent.RepositoryAwareness;

/// <summary>
/// A snapshot of how thoroughly the agent has examined an investigation.
///
/// A snapshot with no entries has an empty <see cref="Areas"/> list, a confidence
/// of zero, and counts of zero. Callers should treat absence of areas as
/// "not yet populated", not as an authoritative zero.
/// </summary>
public sealed record InvestigationAreaCoverageSnapshot
{
    /// <summary>
    /// Every coverage entry the snapshot is reporting on.
    /// </summary>
    public IReadOnlyList<InvestigationAreaCoverageEntry> Areas { get; init; } = Array.Empty<InvestigationAreaCoverageEntry>();

    /// <summary>
    /// The investigation-level confidence, [0.0, 1.0].
    /// </summary>
    public double OverallConfidence { get; init; }

    /// <summary>
    /// How many entries are <c>Covered</c>.
    /// </summary>
    public int CoveredCount { get; init; }

    /// <summary>
    /// How many entries are <c>Partial</c>.
    /// </summary>
    public int PartialCount { get; init; }

    /// <summary>
    /// How many entries are <c>Unstarted</c>.
    /// </summary>
    public int UnstartedCount { get; init; }

    /// <summary>
    /// How many entries are <c>Deferred</c>.
    /// </summary>
    public int DeferredCount { get; init; }

    /// <summary>
    /// The total number of entries.
    /// </summary>
    public int TotalCount { get; init; }

    /// <summary>
    /// The UTC instant the snapshot was generated.
    /// </summary>
    public DateTimeOffset GeneratedAtUtc { get; init; }
}
