/*
 * Narrows the files and context sections an agent plans against down to one backend flow, but only
 * when the prompt asks for a small, low-risk backend change and does not ask for broad work. Apply
 * calls SelectPreferredPlanningScope, which checks the prompt against regexes, gathers normalized
 * candidate paths, and may keep only backend files. It then groups the paths by a flow key taken
 * from file names, scores each group and keeps at most two files from the best one. An empty
 * selection means no narrowing. Otherwise the sections are filtered and the canonical envelope is
 * rebuilt around the narrowed paths.
 */
using System.Text.RegularExpressions;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

internal static class PlanningScopeSelectionPolicy
{
    /// <summary>
    /// Matched with word boundaries and ignoring case; narrowing needs a match here and on
    /// BackendFlowPromptRegex.
    /// </summary>
    private static readonly Regex LowRiskSingleFlowPromptRegex = new(
        @"\b(small|minimum|minimal|safe|safely|single|one suitable|one flow|low[- ]risk)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex BackendFlowPromptRegex = new(
        @"\b(controller|service|endpoint|validation|error handling|backend|flow)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex BackendDomainPromptRegex = new(
        @"\b(backend|server|controller|controllers|endpoint|endpoints|api)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Any match here blocks narrowing, even if low-risk words also appear, e.g. "safely update
    /// every controller".
    /// </summary>
    private static readonly Regex ExplicitBroadPlanningPromptRegex = new(
        @"\b(all|each|every|multiple|many|several|across|throughout|broad|all related|all impacted|multiple flows|multiple controllers|unrelated controllers)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static PlanningScopeSelectionResult Apply(AgentIntent intent, IReadOnlyList<string> discoveredFiles)
    {
        var narrowedPlanningScope = SelectPreferredPlanningScope(intent, discoveredFiles);
        // Empty narrowing passes everything through, only removing case-insensitive duplicate
        // discovered files.
        if (narrowedPlanningScope.Length == 0)
        {
            return new PlanningScopeSelectionResult(
                discoveredFiles.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                intent.RelevantSections,
                intent.CanonicalEnvelope);
        }

        // Sections whose path normalizes to blank are dropped, as are sections outside the
        // narrowed scope.
        var narrowedSections = intent.RelevantSections
            .Where(section =>
            {
                var normalized = ScopedSectionPathRules.NormalizePath(section.Path);
                return !string.IsNullOrWhiteSpace(normalized) &&
                       narrowedPlanningScope.Contains(normalized!, StringComparer.OrdinalIgnoreCase);
            })
            .ToArray();

        return new PlanningScopeSelectionResult(
            narrowedPlanningScope,
            narrowedSections,
            CloneCanonicalEnvelope(intent.CanonicalEnvelope, narrowedPlanningScope, intent.TargetPath));
    }

    private static string[] SelectPreferredPlanningScope(AgentIntent intent, IReadOnlyList<string> discoveredFiles)
    {
        if (!ShouldRestrictToSingleFlow(intent))
        {
            return Array.Empty<string>();
        }

        // The original user input is preferred, and the objective is used only when that input is
        // blank; ShouldRestrictToSingleFlow picks the prompt the same way.
        var prompt = string.IsNullOrWhiteSpace(intent.OriginalInput)
            ? intent.Objective
            : intent.OriginalInput;
        // The pool merges discovered files, section paths and the target path. Null section paths
        // become empty strings and are then removed after normalization, and duplicates are
        // removed ignoring case.
        var candidatePaths = discoveredFiles
            .Concat(intent.RelevantSections.Select(section => section.Path ?? string.Empty))
            .Concat(string.IsNullOrWhiteSpace(intent.TargetPath) ? Array.Empty<string>() : new[] { intent.TargetPath })
            .Select(ScopedSectionPathRules.NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        candidatePaths = ApplyDomainConstraint(prompt, candidatePaths);
        // With two or fewer candidates there is nothing worth narrowing.
        if (candidatePaths.Length <= 2)
        {
            return Array.Empty<string>();
        }

        // Files sharing a name stem form one flow, e.g. OrderController.cs, OrderService.cs and
        // OrderControllerTests.cs all group under "Order".
        var flows = candidatePaths
            .GroupBy(GetPlanningFlowKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => new PlanningFlowCandidate(group.Key, group.ToArray()))
            .Where(candidate => candidate.Paths.Length > 0)
            .ToArray();
        // A single flow means the scope is already focused, so no narrowing is done.
        if (flows.Length <= 1)
        {
            return Array.Empty<string>();
        }

        var normalizedTargetPath = ScopedSectionPathRules.NormalizePath(intent.TargetPath);
        var currentFilePaths = intent.RelevantSections
            .Where(section => string.Equals(section.Purpose, "current_file", StringComparison.OrdinalIgnoreCase))
            .Select(section => ScopedSectionPathRules.NormalizePath(section.Path))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Equal scores fall back to alphabetical key order, so the choice is deterministic.
        var selected = flows
            .OrderByDescending(flow => ScorePlanningFlow(flow.Paths, normalizedTargetPath, currentFilePaths))
            .ThenBy(flow => flow.Key, StringComparer.OrdinalIgnoreCase)
            .First();

        return BuildPreferredFlowScope(selected.Paths, normalizedTargetPath, currentFilePaths);
    }

    private static bool ShouldRestrictToSingleFlow(AgentIntent intent)
    {
        var prompt = string.IsNullOrWhiteSpace(intent.OriginalInput) ? intent.Objective : intent.OriginalInput;
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return false;
        }

        if (ExplicitBroadPlanningPromptRegex.IsMatch(prompt))
        {
            return false;
        }

        return LowRiskSingleFlowPromptRegex.IsMatch(prompt) &&
               BackendFlowPromptRegex.IsMatch(prompt);
    }

    /// <summary>
    /// Weights: target file 200, a current_file section 120, a controller 80, a test 40, more than
    /// one file 10. A flow with the current file, a controller and a test scores 120+80+40+10=250,
    /// which beats a flow holding only the target (200).
    /// </summary>
    private static int ScorePlanningFlow(IReadOnlyList<string> paths, string? targetPath, IReadOnlySet<string> currentFilePaths)
    {
        var score = 0;
        if (!string.IsNullOrWhiteSpace(targetPath) &&
            paths.Contains(targetPath, StringComparer.OrdinalIgnoreCase))
        {
            score += 200;
        }

        if (paths.Any(currentFilePaths.Contains))
        {
            score += 120;
        }

        if (paths.Any(IsControllerPath))
        {
            score += 80;
        }

        if (paths.Any(IsTestPath))
        {
            score += 40;
        }

        if (paths.Count > 1)
        {
            score += 10;
        }

        return score;
    }

    /// <summary>
    /// Filters only when the prompt names a backend term. If nothing passes, the unfiltered list is
    /// returned so the pool is never emptied here.
    /// </summary>
    private static string[] ApplyDomainConstraint(string? prompt, IReadOnlyList<string> candidatePaths)
    {
        if (string.IsNullOrWhiteSpace(prompt) || !BackendDomainPromptRegex.IsMatch(prompt))
        {
            return candidatePaths.ToArray();
        }

        var filtered = candidatePaths
            .Where(IsBackendCandidatePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return filtered.Length == 0 ? candidatePaths.ToArray() : filtered;
    }

    /// <summary>
    /// Picks the first controller, then a test whose flow key matches that controller (or the
    /// target when there is no controller). The target and then the current file are added only
    /// while fewer than two entries exist, so the result holds one or two paths.
    /// </summary>
    private static string[] BuildPreferredFlowScope(
        IReadOnlyList<string> flowPaths,
        string? targetPath,
        IReadOnlySet<string> currentFilePaths)
    {
        var controllerPath = flowPaths.FirstOrDefault(IsControllerPath);
        // With neither a controller nor a target, MatchesFlow returns false and no test is chosen.
        var matchingTestPath = flowPaths.FirstOrDefault(path =>
            IsTestPath(path) && MatchesFlow(path, controllerPath ?? targetPath));

        var narrowed = new List<string>();
        if (!string.IsNullOrWhiteSpace(controllerPath))
        {
            narrowed.Add(controllerPath!);
        }

        if (!string.IsNullOrWhiteSpace(matchingTestPath) &&
            !narrowed.Contains(matchingTestPath!, StringComparer.OrdinalIgnoreCase))
        {
            narrowed.Add(matchingTestPath!);
        }

        if (!string.IsNullOrWhiteSpace(targetPath) &&
            flowPaths.Contains(targetPath, StringComparer.OrdinalIgnoreCase) &&
            !narrowed.Contains(targetPath, StringComparer.OrdinalIgnoreCase) &&
            narrowed.Count < 2)
        {
            narrowed.Add(targetPath);
        }

        var currentFilePath = flowPaths.FirstOrDefault(currentFilePaths.Contains);
        if (!string.IsNullOrWhiteSpace(currentFilePath) &&
            !narrowed.Contains(currentFilePath, StringComparer.OrdinalIgnoreCase) &&
            narrowed.Count < 2)
        {
            narrowed.Add(currentFilePath!);
        }

        // Groups are never empty, so flowPaths[0] exists when nothing else qualified.
        if (narrowed.Count == 0)
        {
            narrowed.Add(flowPaths[0]);
        }

        return narrowed.ToArray();
    }

    /// <summary>
    /// One flow group: the shared flow key and the candidate paths that produced it.
    /// </summary>
    private sealed record PlanningFlowCandidate(string Key, string[] Paths);

    /// <summary>
    /// Returns null for a null source. Only the scope's file lists and active file are rebuilt;
    /// every other property is carried over from the source unchanged.
    /// </summary>
    private static CanonicalRequestEnvelope? CloneCanonicalEnvelope(
        CanonicalRequestEnvelope? source,
        IReadOnlyList<string> narrowedScope,
        string? fallbackTargetPath)
    {
        if (source is null)
        {
            return null;
        }

        var normalizedScope = narrowedScope
            .Select(ScopedSectionPathRules.NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The active file is the source's own, else the fallback target, else the first scope
        // entry; the ?? chain moves on only when NormalizePath returns null.
        var activeFile = ScopedSectionPathRules.NormalizePath(source.Scope.ActiveFile) ??
                         ScopedSectionPathRules.NormalizePath(fallbackTargetPath) ??
                         normalizedScope.FirstOrDefault();
        // An active file outside the narrowed scope is replaced by the first scope entry, which is
        // null when the scope is empty.
        if (!string.IsNullOrWhiteSpace(activeFile) &&
            !normalizedScope.Contains(activeFile, StringComparer.OrdinalIgnoreCase))
        {
            activeFile = normalizedScope.FirstOrDefault();
        }

        return new CanonicalRequestEnvelope
        {
            RequestId = source.RequestId,
            SessionId = source.SessionId,
            Mode = source.Mode,
            UserInput = source.UserInput,
            Intent = source.Intent,
            Scope = new CanonicalScopeSummary
            {
                Source = source.Scope.Source,
                ResolvedFiles = normalizedScope,
                ReadableFiles = FilterScopeFiles(source.Scope.ReadableFiles, normalizedScope),
                WritableFiles = FilterScopeFiles(source.Scope.WritableFiles, normalizedScope),
                ActiveFile = activeFile,
                SelectedSymbol = source.Scope.SelectedSymbol,
                Diagnostics = source.Scope.Diagnostics,
                DependencyImpact = source.Scope.DependencyImpact
            },
            Execution = source.Execution,
            UiContext = source.UiContext,
            ParsedIntent = source.ParsedIntent,
            ResolvedIntent = source.ResolvedIntent,
            ResolvedScopeDecision = source.ResolvedScopeDecision,
            ResolvedTaskType = source.ResolvedTaskType
        };
    }

    /// <summary>
    /// Keeps the normalized source files that lie inside the scope. An empty intersection falls
    /// back to the whole narrowed scope, so a non-empty scope never yields an empty readable or
    /// writable list.
    /// </summary>
    private static IReadOnlyList<string> FilterScopeFiles(
        IReadOnlyList<string> source,
        IReadOnlyList<string> narrowedScope)
    {
        var scopeSet = narrowedScope.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var filtered = source
            .Select(ScopedSectionPathRules.NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .Where(scopeSet.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return filtered.Length > 0 ? filtered : narrowedScope.ToArray();
    }

    /// <summary>
    /// Paths here use forward slashes, and "/Controllers/" needs a parent segment before the
    /// folder.
    /// </summary>
    private static bool IsControllerPath(string path) =>
        path.EndsWith("Controller.cs", StringComparison.OrdinalIgnoreCase) ||
        path.Contains("/Controllers/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// UI paths are rejected first, so "client/Api.cs" is excluded despite its .cs extension.
    /// Listed backend extensions pass. Other files need a backend folder or a Controller/Service
    /// name suffix, e.g. "src/api/users.ts" passes through "/api/".
    /// </summary>
    private static bool IsBackendCandidatePath(string path)
    {
        var normalized = ScopedSectionPathRules.NormalizePath(path) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        if (IsClientUiPath(normalized))
        {
            return false;
        }

        var ext = Path.GetExtension(normalized);
        if (ext is ".cs" or ".fs" or ".vb" or ".kt" or ".go" or ".py" or ".rb" or ".java" or ".php")
        {
            return true;
        }

        return normalized.Contains("/backend/", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("/server/", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("/api/", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("/controllers/", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("/services/", StringComparison.OrdinalIgnoreCase) ||
               normalized.EndsWith($"Controller{ext}", StringComparison.OrdinalIgnoreCase) ||
               normalized.EndsWith($"Service{ext}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "frontend/" and "client/" match as a path prefix or as a nested segment; .tsx, .jsx, .vue
    /// and .svelte count as UI wherever they sit.
    /// </summary>
    private static bool IsClientUiPath(string path)
    {
        var ext = Path.GetExtension(path);
        return ext is ".tsx" or ".jsx" or ".vue" or ".svelte" ||
               path.StartsWith("frontend/", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("client/", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("/frontend/", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("/client/", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("/components/", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("/pages/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A file counts as a test by a Test/Tests name suffix or by lying under a /Tests/ or *.Tests/
    /// folder.
    /// </summary>
    private static bool IsTestPath(string path)
    {
        var fileName = Path.GetFileNameWithoutExtension(path);
        return fileName.EndsWith("Tests", StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith("Test", StringComparison.OrdinalIgnoreCase) ||
               path.Contains("/Tests/", StringComparison.OrdinalIgnoreCase) ||
               path.Contains(".Tests/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank anchor never matches; otherwise the two flow keys are compared ignoring case.
    /// </summary>
    private static bool MatchesFlow(string candidatePath, string? anchorPath)
    {
        if (string.IsNullOrWhiteSpace(anchorPath))
        {
            return false;
        }

        return string.Equals(
            GetPlanningFlowKey(candidatePath),
            GetPlanningFlowKey(anchorPath),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strips one test suffix and then one role suffix, e.g. "OrderControllerTests" gives
    /// "OrderController" and then "Order". If stripping leaves nothing, as with "Controller.cs",
    /// the bare file name "Controller" is used instead.
    /// </summary>
    private static string GetPlanningFlowKey(string path)
    {
        var fileName = Path.GetFileNameWithoutExtension(path);
        var normalized = Regex.Replace(fileName, @"(Tests|Test)$", string.Empty, RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"(Controller|Service|Repository|Handler|Manager|Provider|Validator)$", string.Empty, RegexOptions.IgnoreCase);
        return string.IsNullOrWhiteSpace(normalized) ? fileName : normalized;
    }
}

/// <summary>
/// Scope, sections and envelope that Apply returns, either narrowed or passed through.
/// </summary>
internal readonly record struct PlanningScopeSelectionResult(
    IReadOnlyList<string> DiscoveredFiles,
    IReadOnlyList<CodeContextSection> RelevantSections,
    CanonicalRequestEnvelope? CanonicalEnvelope);
