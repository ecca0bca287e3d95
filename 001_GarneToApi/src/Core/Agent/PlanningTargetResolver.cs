using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// The files a plan must cover: the paths of the intent's required context sections, then its
/// discovered files, normalized and without repeats (compared case-insensitively).
/// </summary>
internal static class PlanningTargetResolver
{
    public static IReadOnlyList<string> GetRequiredPaths(AgentIntent intent)
    {
        return ScopedSectionPathRules.GetRequiredPaths(intent.RelevantSections)
            .Concat(intent.DiscoveredFiles.Select(ScopedSectionPathRules.NormalizePath).OfType<string>())
            .Where(path => !string.IsNullOrWhiteSpace(path) && !ScopedSectionPathRules.IsSyntheticPath(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
