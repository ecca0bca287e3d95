/*
 * Builds and maintains an investigation plan over the architecture areas of a repository snapshot.
 * CreatePlan chooses and orders the areas, marks them all unstarted and names the first as next.
 * UpdatePlan sorts the selected areas into completed, partial, unstarted and deferred buckets from
 * a coverage snapshot, then picks the next area. SelectNextArea answers the same question with its
 * own order that puts required areas first. Plan states are immutable records, so each update
 * returns a copy made with `with`, and UpdatePlan only sees areas that CreatePlan selected.
 */
using System.Text;

namespace GarneTo.Api.Core.Agent.RepositoryAwareness;

public sealed record InvestigationPlanState
{
    public string Objective { get; init; } = string.Empty;
    public string Intent { get; init; } = string.Empty;
    public IReadOnlyList<string> SelectedAreas { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RequiredAreas { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> CompletedAreas { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> PartialAreas { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> UnstartedAreas { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DeferredAreas { get; init; } = Array.Empty<string>();
    public string? NextArea { get; init; }
    public string PlanSummary { get; init; } = string.Empty;
}

public sealed record InvestigationPlanAreaState
{
    public string AreaKey { get; init; } = string.Empty;
    public InvestigationAreaCoverageStatus Status { get; init; }
    public IReadOnlyList<string> CandidateFiles { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> FilesRead { get; init; } = Array.Empty<string>();
    public double Confidence { get; init; }
    public string? BlockingReason { get; init; }
}

public sealed class InvestigationAreaPlanner : IInvestigationAreaPlanner
{
    public InvestigationPlanState CreatePlan(string objective, InvestigationContract contract, RepositoryInvestigationSnapshot snapshot)
    {
        var areas = snapshot.Areas;
        // With no areas the plan keeps its empty lists, so NextArea is null and only the summary
        // explains why.
        if (areas.Count == 0)
        {
            return new InvestigationPlanState
            {
                Objective = objective,
                Intent = contract.Intent.ToString(),
                PlanSummary = "No architecture areas could be derived from the repository snapshot."
            };
        }

        // Keys are matched case-insensitively. A null set means the contract named no areas and
        // the fallback branch below is used.
        var requiredSet = contract.RequiredEvidenceAreas.Count > 0
            ? new HashSet<string>(contract.RequiredEvidenceAreas, StringComparer.OrdinalIgnoreCase)
            : null;

        IReadOnlyList<string> selectedAreas;
        IReadOnlyList<string> requiredAreas;

        if (requiredSet != null)
        {
            // Required keys that the snapshot lacks are dropped here, and the required list
            // becomes exactly the selected list.
            selectedAreas = areas.Where(a => requiredSet.Contains(a.AreaKey))
                .OrderBy(a => a.Priority)
                .Select(a => a.AreaKey)
                .ToArray();
            requiredAreas = selectedAreas;
        }
        else
        {
            // OrderBy is stable, so areas with equal priority keep their snapshot order. For
            // example, priorities 1, 4 and 7 all get selected, but only the first two have
            // Priority <= 5 and become required.
            selectedAreas = areas.OrderBy(a => a.Priority)
                .Select(a => a.AreaKey)
                .ToArray();

            requiredAreas = areas.Where(a => a.Priority <= 5)
                .OrderBy(a => a.Priority)
                .Select(a => a.AreaKey)
                .ToArray();
        }

        // Nothing has been covered yet, so every selected area starts as unstarted and the lowest
        // priority value becomes next.
        var unstarted = selectedAreas.ToList();
        var nextArea = unstarted.Count > 0 ? unstarted[0] : null;

        var summary = BuildPlanSummary(objective, selectedAreas, requiredAreas, nextArea);

        return new InvestigationPlanState
        {
            Objective = objective,
            Intent = contract.Intent.ToString(),
            SelectedAreas = selectedAreas,
            RequiredAreas = requiredAreas,
            CompletedAreas = Array.Empty<string>(),
            PartialAreas = Array.Empty<string>(),
            UnstartedAreas = unstarted.ToArray(),
            DeferredAreas = Array.Empty<string>(),
            NextArea = nextArea,
            PlanSummary = summary
        };
    }

    public InvestigationPlanState UpdatePlan(InvestigationPlanState current, InvestigationAreaCoverageSnapshot coverage)
    {
        // ToDictionary throws if the coverage holds two keys that differ only in case.
        var coverageByArea = coverage.Areas.ToDictionary(a => a.AreaKey, StringComparer.OrdinalIgnoreCase);

        var completed = new List<string>();
        var partial = new List<string>();
        var unstarted = new List<string>();
        var deferred = new List<string>();

        // Walking SelectedAreas keeps priority order inside each bucket. Coverage entries for
        // areas that were never selected are ignored.
        foreach (var areaKey in current.SelectedAreas)
        {
            if (!coverageByArea.TryGetValue(areaKey, out var coverageEntry))
            {
                // An area with no coverage entry counts as not yet started.
                unstarted.Add(areaKey);
                continue;
            }

            switch (coverageEntry.Status)
            {
                case InvestigationAreaCoverageStatus.Covered:
                    completed.Add(areaKey);
                    break;
                case InvestigationAreaCoverageStatus.Partial:
                case InvestigationAreaCoverageStatus.InProgress:
                    partial.Add(areaKey);
                    break;
                case InvestigationAreaCoverageStatus.Deferred:
                case InvestigationAreaCoverageStatus.NotApplicable:
                    deferred.Add(areaKey);
                    break;
                // Unstarted and any status not listed above fall through to here.
                default:
                    unstarted.Add(areaKey);
                    break;
            }
        }

        // Here unstarted areas win over partial ones, whether or not they are required.
        var nextArea = SelectNextAreaInternal(unstarted, partial, coverageByArea);

        // The summary is rebuilt from the original selected and required lists, so only its
        // next-area line changes.
        var summary = BuildPlanSummary(current.Objective, current.SelectedAreas, current.RequiredAreas, nextArea);

        return current with
        {
            CompletedAreas = completed.ToArray(),
            PartialAreas = partial.ToArray(),
            UnstartedAreas = unstarted.ToArray(),
            DeferredAreas = deferred.ToArray(),
            NextArea = nextArea,
            PlanSummary = summary
        };
    }

    public string? SelectNextArea(InvestigationPlanState current, InvestigationAreaCoverageSnapshot coverage)
    {
        var coverageByArea = coverage.Areas.ToDictionary(a => a.AreaKey, StringComparer.OrdinalIgnoreCase);

        // The first required area that is either missing from the coverage or still Unstarted
        // wins. Partial areas come next, then optional unstarted ones.
        var requiredUnstarted = current.RequiredAreas
            .Where(a => !coverageByArea.ContainsKey(a) || coverageByArea[a].Status == InvestigationAreaCoverageStatus.Unstarted)
            .ToList();

        if (requiredUnstarted.Count > 0)
            return requiredUnstarted[0];

        // This reads PartialAreas as stored by the last UpdatePlan and skips keys that are absent
        // from this coverage. Among the rest, higher confidence goes first, so 0.8 beats 0.3.
        var partial = current.PartialAreas
            .Where(a => coverageByArea.ContainsKey(a))
            .OrderByDescending(a => coverageByArea[a].Confidence)
            .ToList();

        if (partial.Count > 0)
            return partial[0];

        // Except drops the required keys, which were already handled above, and also removes
        // duplicates.
        var remainingUnstarted = current.UnstartedAreas
            .Except(current.RequiredAreas, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (remainingUnstarted.Count > 0)
            return remainingUnstarted[0];

        return null;
    }

    /// <summary>
    /// Returns the first unstarted area in priority order, otherwise the partial area with the
    /// highest confidence, otherwise null.
    /// </summary>
    private static string? SelectNextAreaInternal(
        List<string> unstarted,
        List<string> partial,
        Dictionary<string, InvestigationAreaCoverageEntry> coverageByArea)
    {
        if (unstarted.Count > 0)
            return unstarted[0];

        if (partial.Count > 0)
        {
            var bestPartial = partial
                .OrderByDescending(a => coverageByArea.TryGetValue(a, out var entry) ? entry.Confidence : 0.0)
                .FirstOrDefault();
            return bestPartial;
        }

        return null;
    }

    /// <summary>
    /// Writes a header line, a blank line, the required areas if there are any, the selected count,
    /// and finally the next area with no trailing newline.
    /// </summary>
    private static string BuildPlanSummary(string objective, IReadOnlyList<string> selectedAreas, IReadOnlyList<string> requiredAreas, string? nextArea)
    {
        var sb = new StringBuilder();
        sb.Append("Investigation plan for: ");
        sb.AppendLine(objective);
        sb.AppendLine();

        if (requiredAreas.Count > 0)
        {
            sb.Append("Required areas: ");
            sb.AppendLine(string.Join(", ", requiredAreas));
        }

        sb.Append("Total selected areas: ");
        sb.Append(selectedAreas.Count);
        sb.AppendLine();

        if (!string.IsNullOrWhiteSpace(nextArea))
        {
            sb.Append("Next area to investigate: ");
            sb.Append(nextArea);
        }

        return sb.ToString();
    }
}
