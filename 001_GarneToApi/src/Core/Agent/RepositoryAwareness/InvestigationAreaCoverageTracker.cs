namespace GarneTo.Api.Core.Agent.RepositoryAwareness;

/// <summary>
/// Tracks which architecture areas have been investigated and how well-covered they are,
/// giving the agent an accurate picture of its investigation progress.
/// </summary>
public sealed class InvestigationAreaCoverageTracker : IInvestigationAreaCoverageTracker
{
    /// <summary>
    /// Builds an area coverage snapshot from the current investigation result,
    /// plan state, and repository snapshot.
    /// </summary>
    public InvestigationAreaCoverageSnapshot Build(
        LlmInvestigationResult result,
        InvestigationPlanState plan,
        RepositoryInvestigationSnapshot snapshot)
    {
        var areaEntries = new List<InvestigationAreaCoverageEntry>();

        // Determine which areas to track
        var requiredAreas = plan?.SelectedAreas
            ?? snapshot.Areas.Select(a => a.AreaKey).ToArray();

        // Build a lookup of files per area from the snapshot
        var areaFileMap = BuildAreaFileMap(snapshot);

        foreach (var areaKey in requiredAreas)
        {
            // An area with no snapshot entry gets an empty candidate list and falls back to path
            // patterns only.
            var candidateFiles = areaFileMap.TryGetValue(areaKey, out var files)
                ? files
                : Array.Empty<string>();

            // Find evidence and validated evidence that touches files in this area
            var areaEvidence = result.Evidence
                .Where(e => BelongsToArea(e.File, areaKey, candidateFiles))
                .ToArray();

            // Matching is by file, not by area tag, so one evidence item whose path fits several
            // areas' patterns counts toward each of them.
            var validatedEvidence = result.ValidatedEvidence
                .Where(e => BelongsToArea(e.File, areaKey, candidateFiles))
                .ToArray();

            // Determine how many files in this area have been read
            var filesRead = result.Files
                .Where(f => BelongsToArea(f, areaKey, candidateFiles))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Calculate confidence from validated evidence (or all evidence as fallback)
            var confidence = validatedEvidence.Length > 0
                ? validatedEvidence.Average(e => e.Confidence)
                : areaEvidence.Length > 0
                    ? areaEvidence.Average(e => e.Confidence)
                    : 0d;

            // Determine status
            var status = DetermineStatus(
                validatedEvidenceCount: validatedEvidence.Length,
                evidenceCount: areaEvidence.Length,
                filesRead: filesRead.Length,
                candidateFileCount: candidateFiles.Count);

            // Pick representative files from validated evidence, or from files read as fallback
            var representativeFiles = validatedEvidence.Length > 0
                ? validatedEvidence
                    .Select(e => e.File)
                    .Distinct()
                    .Take(3)
                    .ToArray()
                : filesRead.Take(3).ToArray();

            // Entries keep the order of the required areas, and a repeated area key yields a
            // repeated entry.
            areaEntries.Add(new InvestigationAreaCoverageEntry
            {
                AreaKey = areaKey,
                Status = status,
                Confidence = confidence,
                FilesRead = filesRead.Length,
                EvidenceCount = areaEvidence.Length,
                ValidatedEvidenceCount = validatedEvidence.Length,
                RepresentativeFiles = representativeFiles,
                LastUpdatedUtc = DateTimeOffset.UtcNow,
                BlockingReason = status switch
                {
                    InvestigationAreaCoverageStatus.Unstarted => "No files in this area have been investigated yet.",
                    InvestigationAreaCoverageStatus.Partial => "More evidence is needed to fully cover this area.",
                    _ => null
                }
            });
        }

        // Deferred is counted but never assigned in this method, so DeferredCount stays zero for
        // snapshots built here.
        var covered = areaEntries.Count(e => e.Status == InvestigationAreaCoverageStatus.Covered);
        var partial = areaEntries.Count(e => e.Status == InvestigationAreaCoverageStatus.Partial);
        var unstarted = areaEntries.Count(e => e.Status == InvestigationAreaCoverageStatus.Unstarted);
        var deferred = areaEntries.Count(e => e.Status == InvestigationAreaCoverageStatus.Deferred);

        // Each area carries equal weight here, whatever its evidence count; with no areas the
        // overall confidence is 0.
        var overallConfidence = areaEntries.Count > 0
            ? areaEntries.Average(e => e.Confidence)
            : 0d;

        return new InvestigationAreaCoverageSnapshot
        {
            Areas = areaEntries.ToArray(),
            OverallConfidence = overallConfidence,
            CoveredCount = covered,
            PartialCount = partial,
            UnstartedCount = unstarted,
            DeferredCount = deferred,
            TotalCount = areaEntries.Count,
            GeneratedAtUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Returns area keys that need more investigation: required areas that are not yet
    /// covered, plus any partially covered areas.
    /// </summary>
    public IReadOnlyList<string> GetUnresolvedAreas(
        InvestigationAreaCoverageSnapshot coverage,
        InvestigationPlanState plan)
    {
        var unresolved = new List<string>();

        foreach (var required in plan?.RequiredAreas ?? Enumerable.Empty<string>())
        {
            var entry = coverage.Areas.FirstOrDefault(
                a => string.Equals(a.AreaKey, required, StringComparison.OrdinalIgnoreCase));

            // A required area absent from the snapshot is still reported as unresolved, since a
            // missing entry counts as not covered.
            if (entry is null || entry.Status != InvestigationAreaCoverageStatus.Covered)
            {
                unresolved.Add(required);
            }
        }

        // Also include partial areas that should be covered even if not strictly required
        foreach (var entry in coverage.Areas)
        {
            // Partial areas outside the required list are appended after the required ones, with
            // case-insensitive de-duplication.
            if (entry.Status == InvestigationAreaCoverageStatus.Partial &&
                !unresolved.Contains(entry.AreaKey, StringComparer.OrdinalIgnoreCase))
            {
                unresolved.Add(entry.AreaKey);
            }
        }

        return unresolved;
    }

    /// <summary>
    /// Builds a human-readable summary of remaining investigation work.
    /// </summary>
    public string BuildFrontierSummary(
        InvestigationAreaCoverageSnapshot coverage,
        InvestigationPlanState plan)
    {
        var unresolved = GetUnresolvedAreas(coverage, plan);

        if (unresolved.Count == 0)
        {
            return "All architecture areas have been covered.";
        }

        var sb = new System.Text.StringBuilder();
        sb.Append("Remaining architecture areas to investigate: ");
        sb.AppendLine(string.Join(", ", unresolved));
        sb.AppendLine();

        foreach (var areaKey in unresolved)
        {
            var entry = coverage.Areas.FirstOrDefault(
                a => string.Equals(a.AreaKey, areaKey, StringComparison.OrdinalIgnoreCase));

            // Unresolved required areas with no coverage entry appear in the header list but get
            // no detail line.
            if (entry is not null)
            {
                sb.Append("- ");
                sb.Append(areaKey);
                sb.Append(": ");
                sb.Append(entry.Status switch
                {
                    InvestigationAreaCoverageStatus.Unstarted => "Not yet investigated",
                    InvestigationAreaCoverageStatus.Partial => $"Partially covered (confidence: {entry.Confidence:P0}, {entry.ValidatedEvidenceCount} validated evidence)",
                    InvestigationAreaCoverageStatus.InProgress => "Currently being investigated",
                    _ => entry.BlockingReason ?? "Needs further investigation"
                });
                sb.AppendLine();
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Determines coverage status based on evidence and files read.
    /// </summary>
    private static InvestigationAreaCoverageStatus DetermineStatus(
        int validatedEvidenceCount,
        int evidenceCount,
        int filesRead,
        int candidateFileCount)
    {
        // Fully covered: multiple validated evidence items for the area
        if (validatedEvidenceCount >= 2)
        {
            // Two validated items are required for Covered; file count and candidate file count
            // play no part, so a large area can be Covered after two findings.
            return InvestigationAreaCoverageStatus.Covered;
        }

        // Partial: we've read files or have some evidence but not enough
        if (filesRead > 0 || evidenceCount > 0)
        {
            return InvestigationAreaCoverageStatus.Partial;
        }

        // Unstarted: no files read, no evidence
        return InvestigationAreaCoverageStatus.Unstarted;
    }

    /// <summary>
    /// Checks whether a file path belongs to an architecture area based on
    /// candidate files and path patterns.
    /// </summary>
    private static bool BelongsToArea(
        string filePath,
        string areaKey,
        IReadOnlyList<string> candidateFiles)
    {
        // Evidence or file records with no path never count toward any area.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        // Direct match against the snapshot candidate files
        if (candidateFiles.Any(cf => string.Equals(cf, filePath, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Heuristic matching based on area key and common path patterns
        var normalizedPath = filePath.Replace('\\', '/').ToLowerInvariant();

        // The path-pattern rules apply only to the listed keys; any other area matches only its
        // exact snapshot candidate files.
        return areaKey.ToLowerInvariant() switch
        {
            "startup" => normalizedPath.EndsWith("program.cs", StringComparison.Ordinal)
                      || normalizedPath.EndsWith("startup.cs", StringComparison.Ordinal)
                      || normalizedPath.Contains("/middleware/", StringComparison.Ordinal),
            "configuration" => normalizedPath.Contains("config", StringComparison.Ordinal)
                            || normalizedPath.Contains("settings", StringComparison.Ordinal)
                            || normalizedPath.EndsWith("appsettings.json", StringComparison.Ordinal),
            "authentication" => normalizedPath.Contains("auth", StringComparison.Ordinal)
                             || normalizedPath.Contains("identity", StringComparison.Ordinal)
                             || normalizedPath.Contains("jwt", StringComparison.Ordinal)
                             || normalizedPath.Contains("login", StringComparison.Ordinal)
                             || normalizedPath.Contains("permission", StringComparison.Ordinal),
            "controller_api" => normalizedPath.Contains("controller", StringComparison.Ordinal)
                              || normalizedPath.Contains("/api/", StringComparison.Ordinal)
                              || normalizedPath.Contains("endpoint", StringComparison.Ordinal),
            "service_domain" => normalizedPath.Contains("service", StringComparison.Ordinal)
                               || normalizedPath.Contains("domain", StringComparison.Ordinal)
                               || normalizedPath.Contains("/core/", StringComparison.Ordinal)
                               || normalizedPath.Contains("business", StringComparison.Ordinal),
            "infrastructure" => normalizedPath.Contains("repository", StringComparison.Ordinal)
                               || normalizedPath.Contains("infrastructure", StringComparison.Ordinal)
                               || normalizedPath.Contains("/data/", StringComparison.Ordinal)
                               || normalizedPath.Contains("database", StringComparison.Ordinal)
                               || normalizedPath.Contains("persistence", StringComparison.Ordinal)
                               || normalizedPath.Contains("migration", StringComparison.Ordinal)
                               || normalizedPath.Contains("entity", StringComparison.Ordinal),
            "tests" => normalizedPath.Contains("test", StringComparison.Ordinal),
            _ => false
        };
    }

    /// <summary>
    /// Maps area keys to their candidate file lists from the repository snapshot.
    /// </summary>
    private static Dictionary<string, IReadOnlyList<string>> BuildAreaFileMap(
        RepositoryInvestigationSnapshot snapshot)
    {
        var map = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (var area in snapshot.Areas)
        {
            // The indexer keeps the last entry when area keys collide under case-insensitive
            // comparison.
            map[area.AreaKey] = area.CandidateFiles;
        }

        return map;
    }
}
