/*
 * Immutable coverage result for one area, which the tracker builds per selected area with status,
 * averaged confidence, counts and up to three representative files.
 */
namespace GarneTo.Api.Core.Agent.RepositoryAwareness;

public sealed record InvestigationAreaCoverageEntry()
{
    public string AreaKey { get; init; } = string.Empty;
    public InvestigationAreaCoverageStatus Status { get; init; }
    public double Confidence { get; init; }
    public int FilesRead { get; init; }
    public int EvidenceCount { get; init; }
    public int ValidatedEvidenceCount { get; init; }
    public IReadOnlyList<string> RepresentativeFiles { get; init; } = Array.Empty<string>();
    public DateTimeOffset? LastUpdatedUtc { get; init; }
    /// <summary>
    /// Set only for Unstarted or Partial status and null otherwise.
    /// </summary>
    public string? BlockingReason { get; init; }
}
