/*
 * Ranks the request's scoped files by how well each fits the classified task and splits them into
 * primary and supporting candidates. Build classifies the task once, merges section contents by
 * normalized path, and collects the paths of sections marked as current, selected or active.
 * BuildEntry then scores each distinct scoped path from its workspace domain, keyword and symbol
 * overlap with the objective, and fixed boosts or penalties. Entries are sorted by score,
 * SelectPrimaryCandidates picks a capped subset, and every other entry becomes supporting. The
 * scored entries, with their reasons, are returned alongside both lists.
 */
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class CandidateScopeBuilder : ICandidateScopeBuilder
{
    /// <summary>
    /// Lowercase tokens dropped by ExtractTokens so that common instruction words in the objective
    /// never count as keyword matches. Ordinal comparison is enough because tokens are lowercased
    /// before lookup.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "the", "and", "with", "that", "does", "not", "change", "core", "behavior",
        "keep", "small", "minimal", "review", "make", "code", "file", "files",
        "available", "validate", "command", "frontend", "backend", "agentui"
    };

    private readonly IWorkspaceDomainClassifier _workspaceDomainClassifier;
    private readonly ITaskDomainClassifier _taskDomainClassifier;

    public CandidateScopeBuilder(
        IWorkspaceDomainClassifier workspaceDomainClassifier,
        ITaskDomainClassifier taskDomainClassifier)
    {
        _workspaceDomainClassifier = workspaceDomainClassifier;
        _taskDomainClassifier = taskDomainClassifier;
    }

    public CandidateScopeSelection Build(LlmInvestigationRequest request)
    {
        var taskDomain = _taskDomainClassifier.Classify(request.Objective, request.TaskType, request.IntentKind);
        // Sections whose paths are equal after normalization, ignoring case, are merged into one
        // newline-joined text with blank contents skipped. This way a file is classified and
        // keyword-matched against all its sections together.
        var sectionMap = request.ExistingSections
            .Where(section => !string.IsNullOrWhiteSpace(section.Path))
            .GroupBy(section => Normalize(section.Path), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => string.Join("\n", group.Select(section => section.Content).Where(content => !string.IsNullOrWhiteSpace(content))),
                StringComparer.OrdinalIgnoreCase);
        // Only these three purpose values mark a file as open in the editor. The paths are
        // normalized the same way as scoped files so the lookup in BuildEntry finds them.
        var activePaths = request.ExistingSections
            .Where(section =>
                string.Equals(section.Purpose, "current_file", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(section.Purpose, "selected_code", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(section.Purpose, "active_file", StringComparison.OrdinalIgnoreCase))
            .Select(section => Normalize(section.Path))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Scoped paths are normalized and deduplicated ignoring case before scoring. Paths with no
        // section get null content from GetValueOrDefault. Ties in score are broken by path so the
        // order is deterministic.
        var entries = request.ScopedFiles
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => Normalize(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(path => BuildEntry(path, request.Objective, taskDomain, sectionMap.GetValueOrDefault(path), activePaths))
            .OrderByDescending(entry => entry.Score)
            .ThenBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var primary = SelectPrimaryCandidates(entries, taskDomain, request);
        // Supporting keeps the score order and includes entries at or below -120 that
        // SelectPrimaryCandidates never takes.
        var supporting = entries
            .Where(entry => !primary.Contains(entry.Path, StringComparer.OrdinalIgnoreCase))
            .Select(entry => entry.Path)
            .ToArray();

        return new CandidateScopeSelection(taskDomain, primary, supporting, entries);
    }

    /// <summary>
    /// Points are added up and each contribution is logged in reasons. Example: a backend API task
    /// and a Backend file "src/Controllers/OrderController.cs" with two keyword matches and one
    /// symbol match scores 120 + 18 + 7 + 35 + 30 = 210.
    /// </summary>
    private CandidateScopeEntry BuildEntry(
        string path,
        string objective,
        TaskDomainClassification taskDomain,
        string? content,
        IReadOnlySet<string> activePaths)
    {
        var domain = _workspaceDomainClassifier.Classify(path, content);
        var reasons = new List<string>();
        var score = 0;

        if (DomainMatches(taskDomain, domain))
        {
            score += 120;
            reasons.Add($"domain_match:{domain}");
        }
        else if (WrongDomainPenalty(taskDomain, domain) > 0)
        {
            score -= WrongDomainPenalty(taskDomain, domain);
            reasons.Add($"wrong_domain:{domain}");
        }

        // Each distinct objective token found anywhere in the path or merged content counts once,
        // for 9 points.
        var keywordMatches = CountKeywordMatches(objective, path, content);
        if (keywordMatches > 0)
        {
            score += keywordMatches * 9;
            reasons.Add($"keyword_match:{keywordMatches}");
        }

        // Symbols are checked against the path only, not the content, for 7 points each.
        var symbolMatches = CountSymbolMatches(objective, path);
        if (symbolMatches > 0)
        {
            score += symbolMatches * 7;
            reasons.Add($"symbol_match:{symbolMatches}");
        }

        if (activePaths.Contains(path))
        {
            score += 35;
            reasons.Add("active_editor");
        }

        // Combined with the -10 further down, a test file in a backend API task nets +12 on top of
        // its 120 domain match.
        if (domain == WorkspaceDomain.Test && taskDomain.Primary == TaskDomainIntent.BackendApiChange)
        {
            score += 22;
            reasons.Add("matching_test_counterpart");
        }

        if (taskDomain.Primary == TaskDomainIntent.BackendApiChange)
        {
            if (domain == WorkspaceDomain.Backend)
            {
                score += 35;
                reasons.Add("backend_primary_boost");
                // The "Controller" check ignores case, so any path containing "controller" gets
                // the 30 points, including "/controllers/" folders.
                if (path.Contains("Controller", StringComparison.OrdinalIgnoreCase) || path.Contains("/controllers/", StringComparison.OrdinalIgnoreCase))
                {
                    score += 30;
                    reasons.Add("controller_boost");
                }
                if (path.Contains("Service", StringComparison.OrdinalIgnoreCase) || path.Contains("/services/", StringComparison.OrdinalIgnoreCase))
                {
                    score += 18;
                    reasons.Add("service_boost");
                }
            }
            else if (domain == WorkspaceDomain.Test)
            {
                score -= 10;
                reasons.Add("backend_test_secondary");
            }
        }

        if (taskDomain.Primary == TaskDomainIntent.UiChange && domain == WorkspaceDomain.Frontend)
        {
            score += 30;
            reasons.Add("frontend_primary_boost");
        }

        // The 160 penalty outweighs the 120 domain match. A generated or asset file with no other
        // points ends at -160, below the -120 cutoff used when picking primary candidates.
        if (domain == WorkspaceDomain.Generated || domain == WorkspaceDomain.Asset)
        {
            score -= 160;
            reasons.Add("generated_or_asset_penalty");
        }

        return new CandidateScopeEntry(path, domain, score, reasons);
    }

    /// <summary>
    /// Entries arrive sorted by descending score, so each Take keeps the highest scorers.
    /// </summary>
    private static string[] SelectPrimaryCandidates(
        IReadOnlyList<CandidateScopeEntry> entries,
        TaskDomainClassification taskDomain,
        LlmInvestigationRequest request)
    {
        if (entries.Count == 0)
        {
            return Array.Empty<string>();
        }

        // This is true only for CodeEdit or PatchGeneration tasks whose objective contains nothing
        // shaped like a dotted file name, optionally prefixed with @, such as "@src/app.ts". Such
        // requests widen the limit from 4 to 6.
        var noExplicitPaths = request.TaskType is TaskType.CodeEdit or TaskType.PatchGeneration &&
                              !Regex.IsMatch(request.Objective ?? string.Empty, @"@?[\w./\\-]+\.\w+\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        var limit = noExplicitPaths ? 6 : 4;
        // Relevant entries must match the task domain, carry no wrong-domain penalty and score
        // above -120.
        var relevant = entries.Where(entry => DomainMatches(taskDomain, entry.Domain) && WrongDomainPenalty(taskDomain, entry.Domain) == 0 && entry.Score > -120).ToArray();
        // With fewer than two relevant entries, the fallback below takes the top entries of any
        // domain that score above -120.
        if (relevant.Length >= 2)
        {
            if (taskDomain.Primary == TaskDomainIntent.BackendApiChange)
            {
                // For backend API tasks the primary list is grouped as controllers, then services,
                // then other backend files, then tests, each ordered by score, and the result is
                // cut to the limit. Shared-domain entries, though relevant, fall into none of
                // these groups.
                var controllerFiles = relevant.Where(entry => entry.Domain == WorkspaceDomain.Backend &&
                                                               (entry.Path.Contains("Controller", StringComparison.OrdinalIgnoreCase) ||
                                                                entry.Path.Contains("/controllers/", StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(entry => entry.Score);
                // Matching "Service" ignores case, so "/services/" folders are already covered.
                var serviceFiles = relevant.Where(entry => entry.Domain == WorkspaceDomain.Backend &&
                                                            entry.Path.Contains("Service", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(entry => entry.Score);
                var backendOther = relevant.Where(entry => entry.Domain == WorkspaceDomain.Backend &&
                                                             !entry.Path.Contains("Controller", StringComparison.OrdinalIgnoreCase) &&
                                                             !entry.Path.Contains("/controllers/", StringComparison.OrdinalIgnoreCase) &&
                                                             !entry.Path.Contains("Service", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(entry => entry.Score);
                var tests = relevant.Where(entry => entry.Domain == WorkspaceDomain.Test)
                    .OrderByDescending(entry => entry.Score);
                return controllerFiles.Concat(serviceFiles).Concat(backendOther).Concat(tests).Take(limit).Select(entry => entry.Path).ToArray();
            }

            return relevant.Take(limit).Select(entry => entry.Path).ToArray();
        }

        return entries.Where(entry => entry.Score > -120).Take(limit).Select(entry => entry.Path).ToArray();
    }

    /// <summary>
    /// Maps each task intent to the workspace domains that count as on-topic. The default arm
    /// accepts every domain except Generated.
    /// </summary>
    private static bool DomainMatches(TaskDomainClassification taskDomain, WorkspaceDomain domain)
    {
        return taskDomain.Primary switch
        {
            TaskDomainIntent.UiChange => domain is WorkspaceDomain.Frontend or WorkspaceDomain.Shared,
            TaskDomainIntent.BackendApiChange => domain is WorkspaceDomain.Backend or WorkspaceDomain.Test or WorkspaceDomain.Shared,
            TaskDomainIntent.DatabaseChange => domain is WorkspaceDomain.Database or WorkspaceDomain.Backend or WorkspaceDomain.Test,
            TaskDomainIntent.TestChange => domain is WorkspaceDomain.Test or WorkspaceDomain.Backend or WorkspaceDomain.Frontend,
            TaskDomainIntent.ConfigChange => domain is WorkspaceDomain.Configuration or WorkspaceDomain.DevOps,
            TaskDomainIntent.DocumentationChange => domain == WorkspaceDomain.Documentation,
            TaskDomainIntent.DevOpsChange => domain is WorkspaceDomain.Configuration or WorkspaceDomain.DevOps,
            TaskDomainIntent.CrossCuttingChange or TaskDomainIntent.RepoAnalysis => domain != WorkspaceDomain.Generated && domain != WorkspaceDomain.Asset,
            _ => domain != WorkspaceDomain.Generated
        };
    }

    /// <summary>
    /// Returns 0 when no penalty applies. For documentation tasks every non-documentation file
    /// loses 40.
    /// </summary>
    private static int WrongDomainPenalty(TaskDomainClassification taskDomain, WorkspaceDomain domain)
    {
        return taskDomain.Primary switch
        {
            TaskDomainIntent.UiChange when domain is WorkspaceDomain.Backend or WorkspaceDomain.Database => 80,
            TaskDomainIntent.BackendApiChange when domain == WorkspaceDomain.Frontend => 80,
            TaskDomainIntent.DatabaseChange when domain == WorkspaceDomain.Frontend => 80,
            TaskDomainIntent.DocumentationChange when domain != WorkspaceDomain.Documentation => 40,
            TaskDomainIntent.DevOpsChange when domain is WorkspaceDomain.Backend or WorkspaceDomain.Frontend => 30,
            _ => 0
        };
    }

    /// <summary>
    /// Tokens must match whole. For "Add pagination to orders endpoint", the path
    /// "src/OrdersController.cs" yields "src", "orderscontroller" and "orderscontroller" is not
    /// "orders", so only content can supply that match. "to" is dropped as shorter than three
    /// characters.
    /// </summary>
    private static int CountKeywordMatches(string objective, string path, string? content)
    {
        var tokens = ExtractTokens(objective);
        if (tokens.Count == 0)
        {
            return 0;
        }

        var corpus = ExtractTokens(path + "\n" + content);
        return tokens.Count(corpus.Contains);
    }

    private static int CountSymbolMatches(string objective, string path)
    {
        // Symbols are capitalized words of at least three characters, so a leading word like "Fix"
        // counts too. For "Fix OrderService paging", the path "src/Services/OrderService.cs" gives
        // one match.
        var symbols = Regex.Matches(objective ?? string.Empty, @"[A-Z][A-Za-z0-9_]{2,}", RegexOptions.CultureInvariant)
            .Select(match => match.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (symbols.Length == 0)
        {
            return 0;
        }

        return symbols.Count(token => path.Contains(token, StringComparison.OrdinalIgnoreCase));
    }

    private static HashSet<string> ExtractTokens(string? text)
    {
        // Tokens are runs of three or more ASCII letters or digits, so dots, slashes and
        // underscores split them, while camelCase words stay whole.
        return Regex.Matches(text ?? string.Empty, "[a-z0-9]{3,}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            .Select(match => match.Value.ToLowerInvariant())
            .Where(token => !StopWords.Contains(token))
            .ToHashSet(StringComparer.Ordinal);
    }

    private static string Normalize(string path)
    {
        // Only backslashes change and case is kept. Comparisons elsewhere ignore case.
        return string.IsNullOrWhiteSpace(path) ? string.Empty : path.Replace('\\', '/');
    }
}
