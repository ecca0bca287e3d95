/*
 * Derives a coverage snapshot from an LLM investigation result: the count of distinct code files
 * it touched, the areas those files fall into, and an average evidence confidence. CodeFilesOnly
 * gathers every path named in files, sections and both evidence lists, and drops documentation
 * unless nothing else remains. ClassifyAreas tags each path with areas by substring matching on
 * the normalized path. The two-argument Build prefers a separate area coverage snapshot for areas
 * and confidence when it has data. When it does not, it falls back to the same path classification
 * and evidence averaging as the one-argument form.
 */
using GarneTo.Api.Core.Agent.RepositoryAwareness;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

using System.IO;
using System.Linq;

public static class InvestigationCoverageTracker
{
    /// <summary>
    /// Compared ignoring case, so README.MD also counts as documentation.
    /// </summary>
    private static readonly HashSet<string> DocumentationExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".md",
        ".markdown",
        ".mdx",
        ".rst",
        ".txt",
        ".adoc",
        ".asciidoc",
    };

    public static InvestigationCoverageSnapshot Build(LlmInvestigationResult result)
    {
        var files = CodeFilesOnly(result);
        var areas = files
            .SelectMany(ClassifyAreas)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Validated evidence wins outright when present. Raw evidence is used only if no validated
        // items exist, so the two lists are never mixed.
        var evidenceConfidences = result.ValidatedEvidence.Count > 0
            ? result.ValidatedEvidence.Select(evidence => evidence.Confidence).ToArray()
            : result.Evidence.Count > 0
                ? result.Evidence.Select(evidence => evidence.Confidence).ToArray()
                : Array.Empty<double>();

        // Empty evidence gives confidence 0 instead of calling Average on an empty array. For
        // example, confidences 0.9 and 0.5 average to 0.7.
        var confidence = evidenceConfidences.Length == 0 ? 0 : evidenceConfidences.Average();

        return new InvestigationCoverageSnapshot(files.Length, areas.Length, confidence, areas);
    }

    public static InvestigationCoverageSnapshot Build(
        LlmInvestigationResult result,
        InvestigationAreaCoverageSnapshot? areaCoverage)
    {
        var files = CodeFilesOnly(result);

        IReadOnlyList<string> areas;
        // Only areas with Covered status count. An area snapshot with no areas at all is treated
        // like a null one, and path classification is used instead.
        if (areaCoverage is not null && areaCoverage.Areas.Count > 0)
        {
            areas = areaCoverage.Areas
                .Where(a => a.Status == InvestigationAreaCoverageStatus.Covered)
                .Select(a => a.AreaKey)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        else
        {
            areas = files
                .SelectMany(ClassifyAreas)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        double confidence;
        // A zero OverallConfidence is treated as absent, so confidence falls back to averaging
        // evidence confidences exactly as the one-argument Build does.
        if (areaCoverage is not null && areaCoverage.OverallConfidence > 0)
        {
            confidence = areaCoverage.OverallConfidence;
        }
        else
        {
            var evidenceConfidences = result.ValidatedEvidence.Count > 0
                ? result.ValidatedEvidence.Select(evidence => evidence.Confidence).ToArray()
                : result.Evidence.Count > 0
                    ? result.Evidence.Select(evidence => evidence.Confidence).ToArray()
                    : Array.Empty<double>();
            confidence = evidenceConfidences.Length == 0 ? 0 : evidenceConfidences.Average();
        }

        return new InvestigationCoverageSnapshot(files.Length, areas.Count, confidence, areas);
    }

    /// <summary>
    /// Identifies documentation-only files (READMEs, design docs, specs) by their extension.
    /// </summary>
    private static bool IsDocumentationFile(string file)
    {
        // Backslashes become slashes first so Windows-style paths yield the same extension. A file
        // with no extension is never documentation.
        var extension = Path.GetExtension(file.Replace('\\', '/'));
        return !string.IsNullOrEmpty(extension) && DocumentationExtensions.Contains(extension);
    }

    private static string[] CodeFilesOnly(LlmInvestigationResult result)
    {
        // Null section paths become empty and are then dropped with other blank entries.
        // Duplicates collapse ignoring case, so Src/A.cs and src/a.cs count once.
        var allFiles = result.Files
            .Concat(result.Sections.Select(section => section.Path ?? string.Empty))
            .Concat(result.Evidence.Select(evidence => evidence.File))
            .Concat(result.ValidatedEvidence.Select(evidence => evidence.File))
            .Where(file => !string.IsNullOrWhiteSpace(file))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var codeFiles = allFiles.Where(file => !IsDocumentationFile(file)).ToArray();
        // If every path is documentation, all of them are returned, so a docs-only investigation
        // still counts its files instead of reporting zero.
        return codeFiles.Length > 0 ? codeFiles : allFiles;
    }

    private static IReadOnlyList<string> ClassifyAreas(string file)
    {
        // Lowercasing lets the ordinal checks below match any casing. One file can land in several
        // areas: src/core/authservice.cs yields both authentication and service_domain.
        var normalized = file.Replace('\\', '/').ToLowerInvariant();
        var areas = new List<string>();

        if (normalized.EndsWith("program.cs", StringComparison.Ordinal) ||
            normalized.EndsWith("startup.cs", StringComparison.Ordinal) ||
            normalized.Contains("/middleware/", StringComparison.Ordinal))
        {
            areas.Add("startup");
        }

        // Matches are plain substrings anywhere in the path, so a folder name containing config or
        // settings tags every file beneath it.
        if (normalized.Contains("config", StringComparison.Ordinal) ||
            normalized.Contains("settings", StringComparison.Ordinal) ||
            normalized.EndsWith("appsettings.json", StringComparison.Ordinal))
        {
            areas.Add("configuration");
        }

        if (normalized.Contains("auth", StringComparison.Ordinal) ||
            normalized.Contains("identity", StringComparison.Ordinal) ||
            normalized.Contains("jwt", StringComparison.Ordinal) ||
            normalized.Contains("login", StringComparison.Ordinal))
        {
            areas.Add("authentication");
        }

        if (normalized.Contains("controller", StringComparison.Ordinal) ||
            normalized.Contains("/api/", StringComparison.Ordinal))
        {
            areas.Add("controller_api");
        }

        if (normalized.Contains("service", StringComparison.Ordinal) ||
            normalized.Contains("domain", StringComparison.Ordinal) ||
            normalized.Contains("/core/", StringComparison.Ordinal))
        {
            areas.Add("service_domain");
        }

        if (normalized.Contains("repository", StringComparison.Ordinal) ||
            normalized.Contains("infrastructure", StringComparison.Ordinal) ||
            normalized.Contains("/data/", StringComparison.Ordinal))
        {
            areas.Add("infrastructure");
        }

        // Any path containing test, in a folder or file name, is tagged tests. A path matching no
        // rule returns an empty list and adds no area.
        if (normalized.Contains("test", StringComparison.Ordinal))
        {
            areas.Add("tests");
        }

        return areas;
    }
}
