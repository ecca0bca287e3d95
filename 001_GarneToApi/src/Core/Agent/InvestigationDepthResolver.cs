using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Documents;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Refactoring;
using GarneTo.Api.Core.Agent.TestGeneration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Chooses an investigation contract for a request. Guards run in a fixed order: empty workspace,
/// then run command, then document write, then a named file, then the intent switch. The first
/// guard that matches wins, so moving one changes which contract a request gets.
/// </summary>
public sealed class InvestigationDepthResolver : IInvestigationDepthResolver
{
    /// <summary>
    /// Evidence areas an architectural audit asks for. They are filtered against the workspace by
    /// ResolveRequiredAreas, and "startup" and "configuration" always survive that filter.
    /// </summary>
    private static readonly string[] AuditAreas =
    {
        "startup",
        "configuration",
        "controller_api",
        "service_domain"
    };

    /// <summary>
    /// Evidence areas for a broad security audit. "infrastructure" and "tests" are the areas the
    /// audit set lacks, and they are dropped when no important directory matches them.
    /// </summary>
    private static readonly string[] SecurityAreas =
    {
        "startup",
        "configuration",
        "controller_api",
        "service_domain",
        "infrastructure",
        "tests"
    };

    /// <summary>
    /// Maximum read budget for a whole-project document write (the wider documentation context).
    /// </summary>
    public const int DocumentAuthoringMaxFilesRead = 12;

    /// <summary>
    /// Never throws on an empty or null objective: ResolveObjective falls back to an empty string,
    /// and every keyword check then misses.
    /// </summary>
    public InvestigationContract Resolve(
        AgentRequest request,
        AgentIntent intent,
        WorkspaceMetadata workspaceMetadata,
        string? modelInvestigationIntent = null,
        TaskType? resolvedTaskType = null,
        string? resolvedOperation = null,
        string? intentKind = null)
    {
        string objective = ResolveObjective(request, intent);
        TaskType taskType = ResolveTaskType(request, intent, resolvedTaskType);
        InvestigationIntent investigationIntent = ResolveIntent(
            objective,
            taskType,
            intent,
            request.TargetPath,
            modelInvestigationIntent);

        // This runs before the run-command check, so in an empty workspace even a command gets
        // depth None and keeps the intent classified above.
        if (IsEmptyWorkspace(workspaceMetadata))
        {
            return new InvestigationContract
            {
                Intent = investigationIntent,
                Depth = InvestigationDepth.None,
                MinFilesVisited = 0,
                MinCoverageAreas = 0,
                MaxPasses = 1,
                MinimumConfidence = 0.6,
                RequireRepresentativeCoverage = false
            };
        }

        // A run-command request is executed as given and must never be routed through a
        // repository scan. This check runs before any other intent classification so that no
        // path can default a command to a repository scan.
        if (IsRunCommandRequest(intentKind, resolvedOperation))
        {
            return new InvestigationContract
            {
                Intent = InvestigationIntent.LocalizedFix,
                Depth = InvestigationDepth.Targeted,
                MinFilesVisited = 1,
                MinCoverageAreas = 0,
                MaxPasses = 1,
                MinimumConfidence = 0.6,
                RequireRepresentativeCoverage = false,
                RequiredEvidenceAreas = Array.Empty<string>()
            };
        }

        // A document write is always Structural depth; its read budget depends on whether the
        // request covers the whole project, and that scope is recorded on the contract.
        if (IsDocumentWriteOperation(resolvedOperation))
        {
            // The breadth decision comes only from the model's investigation string, not from the
            // user's wording.
            bool coversWholeProject = DocumentScope.CoversWholeProject(modelInvestigationIntent);
            return new InvestigationContract
            {
                Intent = InvestigationIntent.DocumentAuthoring,
                Depth = InvestigationDepth.Structural,
                MaxFilesRead = DocumentScope.MaxFilesRead(coversWholeProject),
                CoversWholeProject = coversWholeProject,
                MinFilesVisited = 1,
                MinCoverageAreas = 0,
                MaxPasses = 1,
                MinimumConfidence = 0.0,
                RequireRepresentativeCoverage = false,
                RequiredEvidenceAreas = Array.Empty<string>()
            };
        }

        // A request that names a specific file to act on (an edit, a review of a target, a fix) is
        // bounded to that file regardless of which intent signal claimed it, unless its wording is
        // broad in scope.
        if (investigationIntent != InvestigationIntent.DeterministicEdit &&
            !LooksBroad(objective.ToLowerInvariant()) &&
            ReferencesSpecificFile(objective, request, intent))
        {
            return new InvestigationContract
            {
                Intent = investigationIntent,
                Depth = InvestigationDepth.Contextual,
                MinFilesVisited = 1,
                MinCoverageAreas = 0,
                MaxPasses = 1,
                MinimumConfidence = 0.6,
                RequireRepresentativeCoverage = false,
                RequiredEvidenceAreas = Array.Empty<string>()
            };
        }
        // Intents not listed here fall through to the default arm. That includes
        // RepositoryDiscovery, and any other value that reaches this point with no arm of its own.
        return investigationIntent switch
        {
            InvestigationIntent.DeterministicEdit => new InvestigationContract
            {
                Intent = investigationIntent,
                Depth = InvestigationDepth.None,
                MinFilesVisited = 0,
                MinCoverageAreas = 0,
                MaxPasses = 1,
                MinimumConfidence = 0.6
            },
            InvestigationIntent.LocalizedFix => new InvestigationContract
            {
                Intent = investigationIntent,
                Depth = InvestigationDepth.Targeted,
                MinFilesVisited = 1,
                MinCoverageAreas = 0,
                MaxPasses = 1,
                MinimumConfidence = 0.7,
                RequiredEvidenceAreas = Array.Empty<string>()
            },
            InvestigationIntent.BugInvestigation => new InvestigationContract
            {
                Intent = investigationIntent,
                Depth = InvestigationDepth.Contextual,
                MinFilesVisited = 1,
                MinCoverageAreas = 0,
                MaxPasses = 2,
                MinimumConfidence = 0.75,
                RequiredEvidenceAreas = Array.Empty<string>()
            },
            InvestigationIntent.FeatureTracing => new InvestigationContract
            {
                Intent = investigationIntent,
                Depth = InvestigationDepth.Contextual,
                MinFilesVisited = 5,
                MinCoverageAreas = 2,
                MaxPasses = 2,
                MinimumConfidence = 0.75,
                RequiredEvidenceAreas = ResolveRequiredAreas(
                    workspaceMetadata,
                    "controller_api",
                    "service_domain")
            },
            InvestigationIntent.ArchitecturalAudit => new InvestigationContract
            {
                Intent = investigationIntent,
                Depth = InvestigationDepth.RepositoryAudit,
                MinFilesVisited = 20,
                MinCoverageAreas = 4,
                MaxPasses = 3,
                MinimumConfidence = 0.8,
                RequireRepresentativeCoverage = true,
                RequiredEvidenceAreas = ResolveRequiredAreas(workspaceMetadata, AuditAreas)
            },
            InvestigationIntent.SecurityAudit => BuildSecurityContract(objective, workspaceMetadata),
            InvestigationIntent.MigrationAssessment => new InvestigationContract
            {
                Intent = investigationIntent,
                Depth = InvestigationDepth.Exhaustive,
                MinFilesVisited = 20,
                MinCoverageAreas = 4,
                MaxPasses = 3,
                MinimumConfidence = 0.8,
                RequireRepresentativeCoverage = true,
                RequiredEvidenceAreas = ResolveRequiredAreas(
                    workspaceMetadata,
                    "startup",
                    "configuration",
                    "service_domain",
                    "infrastructure")
            },
            _ => taskType is TaskType.Edit or TaskType.Refactor
                && !LooksBroad(objective.ToLowerInvariant())
                    ? new InvestigationContract
                    {
                        Intent = investigationIntent,
                        Depth = InvestigationDepth.Targeted,
                        MinFilesVisited = 1,
                        MinCoverageAreas = 0,
                        MaxPasses = 2,
                        MinimumConfidence = 0.7,
                        RequireRepresentativeCoverage = false,
                        RequiredEvidenceAreas = Array.Empty<string>()
                    }
                    : new InvestigationContract
                    {
                        Intent = investigationIntent,
                        Depth = InvestigationDepth.Structural,
                        MinFilesVisited = 10,
                        MinCoverageAreas = 3,
                        MaxPasses = 2,
                        MinimumConfidence = 0.75,
                        RequireRepresentativeCoverage = true,
                        RequiredEvidenceAreas = ResolveRequiredAreas(
                            workspaceMetadata,
                            "startup",
                            "configuration",
                            "service_domain")
                    }
        };
    }

    /// <summary>
    /// Case-insensitive, so "DocumentWrite" and "documentwrite" both match. Null does not match.
    /// </summary>
    private static bool IsDocumentWriteOperation(string? resolvedOperation)
    {
        return string.Equals(resolvedOperation, "documentWrite", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRunCommandRequest(string? intentKind, string? resolvedOperation)
    {
        // Either the intent kind or the operation marks the request as a command to execute
        // rather than a repository to examine.
        return string.Equals(intentKind, "RunCommand", StringComparison.OrdinalIgnoreCase)
            || string.Equals(resolvedOperation, "runCommand", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Precedence: the intent's original input, then the request's original input, then the
    /// request's input. Whitespace-only values are skipped, and the result is never null.
    /// </summary>
    private static string ResolveObjective(AgentRequest request, AgentIntent intent)
    {
        if (!string.IsNullOrWhiteSpace(intent.OriginalInput))
        {
            return intent.OriginalInput!;
        }

        if (!string.IsNullOrWhiteSpace(request.OriginalInput))
        {
            return request.OriginalInput!;
        }

        return request.Input ?? string.Empty;
    }

    /// <summary>
    /// An explicit resolved type wins over the request's type. With neither, a request is treated
    /// as Generate.
    /// </summary>
    private static TaskType ResolveTaskType(AgentRequest request, AgentIntent intent, TaskType? resolvedTaskType)
    {
        return resolvedTaskType ?? request.TaskType ?? TaskType.Generate;
    }

    private static InvestigationIntent ResolveIntent(
        string objective,
        TaskType taskType,
        AgentIntent intent,
        string? requestTargetPath,
        string? modelInvestigationIntent = null)
    {
        // Lowercased once because every keyword list is matched ordinally and is written in
        // lowercase.
        string lower = (objective ?? string.Empty).Trim().ToLowerInvariant();

        // Test-generation and refactor requests are caught first, so they become LocalizedFix even
        // when a target path is present.
        if (taskType is TaskType.Edit or TaskType.Refactor)
        {
            if (TestGenerationIntent.IsTestGenerationRequest(objective) ||
                RefactorIntent.IsRefactorRequest(objective))
            {
                return InvestigationIntent.LocalizedFix;
            }
        }

        if (taskType is TaskType.Edit or TaskType.Refactor)
        {
            if (!string.IsNullOrWhiteSpace(intent.TargetPath) ||
                !string.IsNullOrWhiteSpace(requestTargetPath))
            {
                // A target path alone is not enough. Broad wording such as "across the repo" skips
                // this early exit and goes on to the later checks.
                if (!LooksBroad(lower))
                {
                    return InvestigationIntent.DeterministicEdit;
                }
            }
        }

        // An edit or refactor that creates a new file is writing generated content, not repairing
        // existing code, so it needs no investigation.
        if (taskType is TaskType.Edit or TaskType.Refactor
            && !LooksBroad(lower)
            && IsFromScratchCreation(intent))
        {
            return InvestigationIntent.DeterministicEdit;
        }

        // An explicit classification from the planning model stands ahead of the keyword heuristics.
        // Keyword matching cannot read intent: any word that happens to be a substring of an unrelated
        // term (for example "trace" inside "retrace") flips the investigation, so a fix request could
        // be read as a feature trace. The model owns the decision; the keyword heuristics remain the
        // deterministic fallback when no classification was returned. Signals that pin a request to a
        // domain the model cannot produce (for example a new-file scaffold) are checked above this line.
        InvestigationIntent? modelClassification = MapModelInvestigationIntent(modelInvestigationIntent);
        // A recognised model label returns here, so none of the keyword checks below run for it.
        if (modelClassification is not null)
        {
            return modelClassification.Value;
        }

        // The order of these keyword checks matters. Security is tested before migration, audit,
        // bug and feature, so "auth bug" becomes SecurityAudit.
        if (ContainsAny(lower, "security", "auth", "authorization", "vulnerability", "compliance", "secret"))
        {
            return InvestigationIntent.SecurityAudit;
        }

        if (ContainsAny(lower, "migration", "upgrade", "migrate", "port ", "porting", "ported"))
        {
            return InvestigationIntent.MigrationAssessment;
        }

        // A broad audit is judged without its negated breadth phrases, so an edit scoped with
        // "without rewriting the entire file" is not read as a whole-repository audit.
        if (IsBroadAudit(RemoveNegatedBreadthPhrases(lower)))
        {
            return InvestigationIntent.ArchitecturalAudit;
        }

        // "trace" is also in the feature list below, but this check runs first, so a plain "trace"
        // request is always BugInvestigation.
        if (ContainsAny(lower, "bug", "issue", "failing", "failure", "broken", "trace", "why", "root cause"))
        {
            return InvestigationIntent.BugInvestigation;
        }

        if (ContainsAny(lower, "feature", "flow", "behavior", "workflow", "understand", "trace"))
        {
            return InvestigationIntent.FeatureTracing;
        }

        // Every task type named here becomes LocalizedFix when no keyword matched. Only the
        // remaining types become RepositoryDiscovery.
        return taskType is TaskType.Generate or TaskType.Edit or TaskType.Refactor or TaskType.Inspect or TaskType.Test
            ? InvestigationIntent.LocalizedFix
            : InvestigationIntent.RepositoryDiscovery;
    }

    /// <summary>
    /// Maps the planning model's own classification string to an investigation intent. Returns null
    /// when no recognizable value was supplied so the caller falls back to keyword heuristics.
    /// </summary>
    internal static InvestigationIntent? MapModelInvestigationIntent(string? value)
    {
        // Trimmed and case-insensitive, so " BugInvestigation " maps. There is no label for
        // DeterministicEdit or DocumentAuthoring, so the model can never select those.
        return value?.Trim().ToLowerInvariant() switch
        {
            "localizedfix" => InvestigationIntent.LocalizedFix,
            "buginvestigation" => InvestigationIntent.BugInvestigation,
            "featuretracing" => InvestigationIntent.FeatureTracing,
            "architecturalaudit" => InvestigationIntent.ArchitecturalAudit,
            "securityaudit" => InvestigationIntent.SecurityAudit,
            "migrationassessment" => InvestigationIntent.MigrationAssessment,
            "repositorydiscovery" => InvestigationIntent.RepositoryDiscovery,
            _ => null
        };
    }

    /// <summary>
    /// Empty only when all three signals are absent. A single indexed symbol or one important
    /// directory makes the workspace non-empty.
    /// </summary>
    private static bool IsEmptyWorkspace(WorkspaceMetadata workspaceMetadata)
    {
        return workspaceMetadata.ImportantDirectories.Count == 0
            && workspaceMetadata.LanguageFrameworkInfo.Count == 0
            && !workspaceMetadata.HasIndexedSymbols;
    }

    // True when the intent is producing a brand-new source file rather than reading an existing one:
    // either the intent is flagged as a new-file creation or it carries an output path.
    private static bool IsFromScratchCreation(AgentIntent intent)
    {
        return intent.IsNewFileCreation || !string.IsNullOrWhiteSpace(intent.OutputPath);
    }

    // True when an edit request names a concrete file — an explicit target path from the caller or
    // the resolved intent, or a path-like identifier in the wording itself. Such a request is
    // bounded to that file even if the wording also carries audit-scope language.
    private static bool ReferencesSpecificFile(string objective, AgentRequest request, AgentIntent intent)
    {
        if (!string.IsNullOrWhiteSpace(intent.TargetPath) || !string.IsNullOrWhiteSpace(request.TargetPath))
        {
            return true;
        }

        // The path must contain a slash or backslash and end in an extension of 1–6 characters
        // that starts with a letter. "src/Foo.cs" matches; a bare "Foo.cs" does not.
        return !string.IsNullOrWhiteSpace(objective)
            && System.Text.RegularExpressions.Regex.IsMatch(
                objective,
                @"[\w.\-]+[\\/][\w.\-\\/]*\.[A-Za-z][\w]{0,5}\b");
    }

    /// <summary>
    /// Expects lowercased input, because ContainsAny compares ordinally. Negated phrases are
    /// stripped first, so they cannot count as breadth.
    /// </summary>
    private static bool LooksBroad(string normalized)
    {
        string scoped = RemoveNegatedBreadthPhrases(normalized);
        return IsBroadAudit(scoped) || ContainsAny(
            scoped,
            "across",
            "entire",
            "whole",
            "complete",
            "completely",
            "all ",
            "all the",
            "repo",
            "codebase");
    }

    // Removes negated breadth phrasing (such as "without rewriting the entire file") so that a
    // whole-file change named as something NOT to do is not read as a whole-repository request.
    private static string RemoveNegatedBreadthPhrases(string normalized)
    {
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        // For example, "do not rewrite the entire file" leaves only " file", so "entire" no longer
        // counts. The negation must be directly followed by one of the listed verbs in its base or
        // -ing form.
        return System.Text.RegularExpressions.Regex.Replace(
            normalized,
            @"\b(?:do\s+not|don't|dont|without)\s+(?:rewrit(?:e|ing)|replac(?:e|ing)|chang(?:e|ing)|modify(?:ing)?|touch(?:ing)?|scan(?:ning)?|audit(?:ing)?|review(?:ing)?)\s+(?:the\s+)?(?:entire|whole|complete)\b",
            string.Empty,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    // An audit is broad only when both the audit verb and a scope term are present. Naming a
    // specific file ("review/analyze this file") or a focused method is deliberately not broad.
    private static bool IsBroadAudit(string normalized)
    {
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        // Both this verb list and the scope list below must hit. "review this method" has a verb
        // but no scope term, so it is not broad.
        bool auditVerb = ContainsAny(
            normalized,
            "audit",
            "review",
            "assess",
            "analyze",
            "analyse",
            "inspect",
            "investigate",
            "identify",
            "document",
            "catalog",
            "catalogue",
            "enumerate",
            "understand",
            "map out",
            "trace",
            "where do",
            "where does",
            "where are",
            "come from",
            "comes from",
            "originate",
            "list every",
            "list all",
            "find every",
            "find all");

        if (!auditVerb)
        {
            return false;
        }

        return ContainsAny(
            normalized,
            "complete",
            "completely",
            "entire",
            "whole",
            "everywhere",
            "across",
            "architecture",
            "architectural",
            "codebase",
            "code base",
            "repository",
            "repo-wide",
            "project-wide",
            "project wide",
            "webapi code",
            "backend code",
            "api code",
            "every place",
            "every file",
            "every source",
            "every class",
            "every module",
            "every component",
            "every part",
            "all files",
            "all the files",
            "all sources",
            "all the sources",
            "all the places",
            "all places");
    }

    private static InvestigationContract BuildSecurityContract(string objective, WorkspaceMetadata workspaceMetadata)
    {
        // This uses the raw lowercased objective without stripping negated phrases, unlike
        // ResolveIntent and LooksBroad.
        string lower = objective.ToLowerInvariant();
        // The second clause widens breadth for security only. For example, "review the backend for
        // auth issues" is broad here, even though "backend" alone is not a scope term for
        // IsBroadAudit.
        bool broadAudit = IsBroadAudit(lower) || (ContainsAny(lower, "audit", "review", "assess") &&
            ContainsAny(lower, "backend", "project", "repository", "codebase", "system"));

        if (!broadAudit)
        {
            return new InvestigationContract
            {
                Intent = InvestigationIntent.SecurityAudit,
                Depth = InvestigationDepth.Structural,
                MinFilesVisited = 3,
                MinCoverageAreas = 0,
                MaxPasses = 2,
                MinimumConfidence = 0.7,
                RequireRepresentativeCoverage = false,
                RequiredEvidenceAreas = Array.Empty<string>()
            };
        }

        return new InvestigationContract
        {
            Intent = InvestigationIntent.SecurityAudit,
            Depth = InvestigationDepth.Exhaustive,
            MinFilesVisited = 25,
            MinCoverageAreas = 5,
            MaxPasses = 3,
            MinimumConfidence = 0.85,
            RequireRepresentativeCoverage = true,
            RequiredEvidenceAreas = ResolveRequiredAreas(workspaceMetadata, SecurityAreas)
        };
    }

    /// <summary>
    /// Ordinal and case-sensitive, so callers must pass lowercased text for the lowercase terms to
    /// match.
    /// </summary>
    private static bool ContainsAny(string normalized, params string[] terms)
    {
        return KeywordMatcher.ContainsAny(normalized, terms, StringComparison.Ordinal);
    }

    /// <summary>
    /// Defaults are always deduplicated case-insensitively. With no important directories, every
    /// default is returned unchanged.
    /// </summary>
    private static IReadOnlyList<string> ResolveRequiredAreas(WorkspaceMetadata workspaceMetadata, params string[] defaults)
    {
        if (workspaceMetadata.ImportantDirectories.Count == 0)
        {
            return defaults.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        var available = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string directory in workspaceMetadata.ImportantDirectories)
        {
            // Matching is by substring on the normalised path, so one directory can add several
            // areas. For example, "src/Api/Controllers" hits both "controller" and "api" and adds
            // controller_api once.
            string normalized = directory.Replace('\\', '/').ToLowerInvariant();
            if (normalized.Contains("controller") || normalized.Contains("api"))
            {
                available.Add("controller_api");
            }

            if (normalized.Contains("service") || normalized.Contains("domain") || normalized.Contains("core"))
            {
                available.Add("service_domain");
            }

            if (normalized.Contains("infra") || normalized.Contains("repository") || normalized.Contains("data"))
            {
                available.Add("infrastructure");
            }

            if (normalized.Contains("config") || normalized.Contains("settings"))
            {
                available.Add("configuration");
            }

            if (normalized.Contains("test"))
            {
                available.Add("tests");
            }
        }

        // The structure summary, not the directory list, decides startup. The filter below keeps
        // "startup" regardless, so today this affects only whether available is non-empty.
        if (workspaceMetadata.RepoStructureSummary.Contains("program.cs", StringComparison.OrdinalIgnoreCase) ||
            workspaceMetadata.RepoStructureSummary.Contains("startup", StringComparison.OrdinalIgnoreCase))
        {
            available.Add("startup");
        }

        // A default is kept if no directory matched anything, if its area is present, or if it is
        // startup or configuration. Example: directories "src/Api/Controllers" and "src/Services"
        // with the audit defaults give startup, configuration, controller_api and service_domain.
        return defaults
            .Where(area => available.Count == 0 || available.Contains(area) || area == "startup" || area == "configuration")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
