/*
 * Chooses the set of files an agent request will work on, and writes that choice into the
 * canonical request envelope. Resolve tries scope sources in a fixed priority and returns at the
 * first one that yields files. The order is explicit target and context-section paths, then the
 * IDE selection's file, the active file, several viewed files for plans, and diagnostic files.
 * Last comes the injected scope resolution service, whose results are trimmed to files matching
 * path-like keywords in the objective. For repository-scoped Refactor and Tests tasks, ambient
 * file context counts only when the objective or selection points at it. A target path may instead
 * be classed as an output artifact, kept out of the scope but still recorded as the envelope's
 * output target.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent;

public sealed class CanonicalScopeResolver : ICanonicalScopeResolver
{
    /// <summary>
    /// Used only in Resolve's last fallback, after the explicit, IDE, viewed-file and diagnostics
    /// sources have yielded nothing for a repository-scoped or analysis request.
    /// </summary>
    private readonly IAgentScopeResolutionService _scopeResolutionService;
    private readonly ILogger<CanonicalScopeResolver> _logger;
    private static readonly Regex PathKeywordRegex = new(
        @"\b[A-Z][a-zA-Z0-9]*(?:/[A-Z][a-zA-Z0-9]*)*\b",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches an output verb followed within 120 characters by an output noun, in any case, so
    /// "Write a summary of the auth changes" matches on "Write" … "summary".
    /// </summary>
    private static readonly Regex OutputArtifactObjectiveRegex = new(
        @"\b(create|write|save|document|record|summari(?:ze|se)|report|audit)\b[\s\S]{0,120}\b(new file|file|artifact|report|summary|named|called)\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public CanonicalScopeResolver(
        IAgentScopeResolutionService scopeResolutionService,
        ILogger<CanonicalScopeResolver> logger)
    {
        _scopeResolutionService = scopeResolutionService;
        _logger = logger;
    }

    /// <summary>
    /// Returns at the first source that yields files, so later sources are never consulted once an
    /// earlier one matches. repoScoped covers the RepoModify, RepoPlan and InlineEdit intent kinds
    /// and repoAnalysis covers RepoAnalysis; CreateResult gets their union as its repoScoped flag
    /// except on the "none" and "diagnostics" paths.
    /// </summary>
    public CanonicalScopeResolutionResult Resolve(
        AgentRequest request,
        AgentIntent parsedIntent,
        CanonicalRequestEnvelope envelope,
        TaskType resolvedTaskType,
        bool isExecutionMode)
    {
        var repoScoped = IsRepositoryScoped(envelope.Intent.Kind);
        var repoAnalysis = IsRepositoryAnalysis(envelope.Intent.Kind);
        var contextSectionPaths = CollectContextSectionPaths(request, parsedIntent);
        // Falls back from the parsed objective to the raw and original input, so the keyword and
        // phrase checks below always get a non-null string, possibly empty.
        var objective = parsedIntent.Objective ?? request.Input ?? request.OriginalInput ?? string.Empty;
        var selection = parsedIntent.IdeAction?.Selection ?? request.Context?.IdeAction?.Selection;
        // The output target is worked out before the target paths because an output-only target
        // must be removed from them on the next lines.
        var outputTargetPath = ResolveOutputTargetPath(request, parsedIntent, repoScoped || repoAnalysis, resolvedTaskType, objective, selection);
        var outputArtifactOnly = IsOutputOnlyTargetPath(outputTargetPath, request, parsedIntent, repoScoped || repoAnalysis, resolvedTaskType, objective, selection);
        // Drops the output target only when it is output-only; e.g. target "docs/Report.md"
        // flagged as an artifact is removed, while the same path as an ordinary mutation target
        // stays.
        var targetPaths = CollectTargetPaths(request, parsedIntent)
            .Where(path => !string.Equals(path, outputTargetPath, StringComparison.OrdinalIgnoreCase) || !outputArtifactOnly)
            .ToArray();
        // True unless this is a repo-scoped Refactor or Tests task with no selection, ambient-file
        // phrase or path mention in the objective. When false, the explicit-path step below yields
        // nothing and the resolver is not given the target path or context sections.
        var useContextSectionsForExplicitScope = !repoScoped ||
                                                 !IsAmbientScopeOverridableWriteTask(resolvedTaskType) ||
                                                 ShouldHonorAmbientFileContextAsScope(objective, selection, contextSectionPaths.Concat(targetPaths).ToArray());
        // Both include flags take the same value, so target paths and context sections are used
        // together or not at all.
        var explicitPaths = BuildExplicitPaths(
            targetPaths,
            contextSectionPaths,
            useContextSectionsForExplicitScope,
            useContextSectionsForExplicitScope);
        if (explicitPaths.Length > 0)
        {
            // Only Modify tasks get a plan override: inspection first is required when an IDE
            // target or context section anchors the request, the objective is not creating a new
            // file, and the modify heuristics ask for a plan. Other task types pass null and keep
            // CreateResult's default rule.
            var requiresInspectionFirst = resolvedTaskType == TaskType.Modify &&
                                          HasAnchoredExplicitFileContext(request, parsedIntent) &&
                                          !ModifyPlanningHeuristics.IsNewFileCreationObjective(parsedIntent) &&
                                          ModifyPlanningHeuristics.RequiresPlanForExplicitPathModify(objective, selection);
            return CreateResult(envelope, explicitPaths, resolvedTaskType, "explicit_path", repoScoped || repoAnalysis, outputTargetPath, outputArtifactOnly, requiresPlanOverride: resolvedTaskType == TaskType.Modify ? requiresInspectionFirst : null);
        }

        // Only selection content from the parsed intent triggers this step, but the file path may
        // come from either the parsed intent or the request's IDE context.
        if (!string.IsNullOrWhiteSpace(parsedIntent.IdeAction?.Selection?.Content))
        {
            var selectionPath = NormalizePath(parsedIntent.IdeAction?.TargetPath)
                                ?? NormalizePath(request.Context?.IdeAction?.TargetPath);
            if (!string.IsNullOrWhiteSpace(selectionPath))
            {
                return CreateResult(envelope, [selectionPath], resolvedTaskType, "selection", repoScoped || repoAnalysis, outputTargetPath, outputArtifactOnly);
            }
        }

        // The envelope's active file is the last fallback; the same ambient-context rule as for
        // explicit paths keeps Refactor and Tests tasks from being pinned to an open file the
        // objective never mentions.
        var activePath = NormalizePath(parsedIntent.IdeAction?.TargetPath)
                         ?? NormalizePath(request.Context?.IdeAction?.TargetPath)
                         ?? NormalizePath(envelope.Scope.ActiveFile);
        if (!string.IsNullOrWhiteSpace(activePath) &&
            (!repoScoped ||
             !IsAmbientScopeOverridableWriteTask(resolvedTaskType) ||
             ShouldHonorAmbientFileContextAsScope(objective, selection, [activePath])))
        {
            return CreateResult(envelope, [activePath], resolvedTaskType, "active_file", repoScoped || repoAnalysis, outputTargetPath, outputArtifactOnly);
        }

        // Viewed files are normalized and de-duplicated case-insensitively before being counted,
        // so "src\A.cs" and "src/a.cs" count as one.
        var viewedFiles = (envelope.UiContext.ViewedFiles ?? Array.Empty<string>())
            .Select(NormalizePath)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Viewed files become the scope only for repo-scoped Plan tasks whose envelope scope came
        // from viewed files, and only when more than one distinct file remains; a single viewed
        // file falls through.
        if (resolvedTaskType == TaskType.Plan &&
            repoScoped &&
            string.Equals(envelope.Scope.Source, "viewed_files", StringComparison.OrdinalIgnoreCase) &&
            viewedFiles.Length > 1)
        {
            return CreateResult(envelope, viewedFiles, resolvedTaskType, "viewed_files", repoScoped || repoAnalysis, outputTargetPath, outputArtifactOnly);
        }

        // Non-repository requests end here with an empty scope, so the diagnostics and resolver
        // steps only run for repository-scoped or analysis intents.
        if (!repoScoped && !repoAnalysis)
        {
            _logger.LogInformation(
                "FileResolver skipped for non-repo request. sessionId={SessionId} intent={IntentKind}",
                request.SessionId ?? "<none>",
                envelope.Intent.Kind);
            return CreateResult(envelope, [], resolvedTaskType, "none", repoScoped, outputTargetPath, outputArtifactOnly);
        }

        // At most 16 distinct diagnostic files are kept.
        var diagnosticPath = (request.Diagnostics ?? [])
            .Select(diagnostic => NormalizePath(diagnostic.File))
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(16)
            .ToArray();
        if (diagnosticPath.Length > 0)
        {
            // Diagnostics set the scope for analysis requests and for write tasks other than
            // Refactor and Tests; repo-scoped Refactor and Tests fall through to the resolver so
            // it can look beyond the files with diagnostics.
            if (!repoScoped || !IsAmbientScopeOverridableWriteTask(resolvedTaskType))
            {
                return CreateResult(envelope, diagnosticPath, resolvedTaskType, "diagnostics", repoScoped, outputTargetPath, outputArtifactOnly);
            }
        }

        if (repoScoped || repoAnalysis)
        {
            // Target path, preferred extension and scoped paths are passed only when ambient
            // context is allowed. Scoped paths come from the request's own sections, not the
            // parsed intent's, and skip summary sections.
            var files = _scopeResolutionService.Resolve(new AgentScopeResolutionRequest
            {
                Input = objective,
                Context = request.Context ?? new AgentRequestContext(),
                TaskType = resolvedTaskType,
                TargetPath = useContextSectionsForExplicitScope ? request.TargetPath : null,
                SessionId = request.SessionId,
                PreferredExtension = useContextSectionsForExplicitScope
                    ? Path.GetExtension(request.TargetPath ?? string.Empty)
                    : string.Empty,
                ScopedPaths = useContextSectionsForExplicitScope
                    ? request.RelevantSections
                        .Where(section => !ScaffoldRunHistory.IsSummarySection(section.Path))
                        .Select(section => section.Path)
                        .OfType<string>()
                        .Where(path => !string.IsNullOrWhiteSpace(path))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray()
                    : Array.Empty<string>(),
                Diagnostics = request.Diagnostics ?? Array.Empty<WorkspaceDiagnostic>(),
                CanonicalIntentKind = request.PreClassifiedIntent?.Kind
            });
            // For analysis requests the resolver's planning and clarification flags are cleared
            // and the task type is forced to Generate, keeping its files, confidence and folder.
            if (repoAnalysis)
            {
                files = new AgentScopeDecision
                {
                    Files = files.Files,
                    Confidence = files.Confidence,
                    IsBroadRequest = files.IsBroadRequest,
                    RequiresPlan = false,
                    NeedsClarification = false,
                    ClarificationMessage = null,
                    FolderPath = files.FolderPath,
                    ResolvedTaskType = TaskType.Generate
                };
            }

            // The decision is rebuilt only when filtering removed files, so an unchanged result
            // keeps the resolver's instance and nothing is logged.
            var filteredFiles = FilterResolverResultsByObjective(files.Files, objective);
            if (filteredFiles.Count != files.Files.Count)
            {
                var removedCount = files.Files.Count - filteredFiles.Count;
                files = new AgentScopeDecision
                {
                    Files = filteredFiles.ToArray(),
                    Confidence = files.Confidence,
                    IsBroadRequest = files.IsBroadRequest,
                    RequiresPlan = files.RequiresPlan,
                    NeedsClarification = files.NeedsClarification,
                    ClarificationMessage = files.ClarificationMessage,
                    FolderPath = files.FolderPath,
                    ResolvedTaskType = files.ResolvedTaskType
                };
                _logger.LogInformation(
                    "Filtered {RemovedCount} file(s) from resolver scope that don't match objective keywords. sessionId={SessionId}",
                    removedCount,
                    request.SessionId ?? "<none>");
            }

            // The output target is labelled "artifact_output" or "mutation_target" before the
            // scope decision is attached, mirroring CreateResult, but the resolver's own decision
            // is kept instead of one built here.
            var defaultEnvelope = CanonicalRequestEnvelopeAdapter.WithOutputTarget(envelope, outputTargetPath, outputArtifactOnly ? "artifact_output" : "mutation_target", outputArtifactOnly);
            defaultEnvelope = CanonicalRequestEnvelopeAdapter.WithScopeDecision(defaultEnvelope, files, "resolver");

            return new CanonicalScopeResolutionResult(
                defaultEnvelope,
                files,
                "resolver",
                ResolverInvoked: true);
        }

        _logger.LogInformation(
            "FileResolver skipped for non-repo request. sessionId={SessionId} intent={IntentKind}",
            request.SessionId ?? "<none>",
            envelope.Intent.Kind);

        return CreateResult(envelope, [], resolvedTaskType, "none", repoScoped, outputTargetPath, outputArtifactOnly);
    }

    /// <summary>
    /// Builds the decision for every non-resolver outcome and attaches it, with the output target
    /// and the given source label, to a new envelope.
    /// </summary>
    private static CanonicalScopeResolutionResult CreateResult(
        CanonicalRequestEnvelope envelope,
        IReadOnlyList<string> files,
        TaskType resolvedTaskType,
        string source,
        bool repoScoped,
        string? outputTargetPath,
        bool outputArtifactOnly,
        bool resolverInvoked = false,
        bool? requiresPlanOverride = null)
    {
        // Paths are normalized and de-duplicated again because callers pass lists that may not
        // have gone through NormalizePath, such as the single selection or active path.
        var normalizedFiles = files
            .Select(NormalizePath)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // A repository-scoped intent counts as a write task even when the resolved task type is
        // Question or Plan.
        var isWriteTask = IsWriteTask(resolvedTaskType) || IsRepositoryScoped(envelope.Intent.Kind);
        // Confidence is 1 whenever files were found; an empty scope scores 0.35 for repo-scoped
        // requests and 1 otherwise, e.g. a non-repo request returning "none" still reports 1.
        var decision = new AgentScopeDecision
        {
            Files = normalizedFiles,
            Confidence = normalizedFiles.Length > 0
                ? 1
                : repoScoped
                    ? 0.35
                    : 1,
            IsBroadRequest = normalizedFiles.Length > 1,
            RequiresPlan = isWriteTask
                ? requiresPlanOverride ?? (resolvedTaskType == TaskType.Question || normalizedFiles.Length > 1)
                : false,
            NeedsClarification = false,
            ClarificationMessage = null,
            FolderPath = null,
            ResolvedTaskType = resolvedTaskType
        };
        // The output target is attached before the scope decision so both annotations end up on
        // the same envelope.
        var enrichedEnvelope = CanonicalRequestEnvelopeAdapter.WithOutputTarget(envelope, outputTargetPath, outputArtifactOnly ? "artifact_output" : "mutation_target", outputArtifactOnly);
        enrichedEnvelope = CanonicalRequestEnvelopeAdapter.WithScopeDecision(enrichedEnvelope, decision, source);
        return new CanonicalScopeResolutionResult(enrichedEnvelope, decision, source, ResolverInvoked: resolverInvoked);
    }

    private static string[] CollectExplicitPaths(
        AgentRequest request,
        AgentIntent parsedIntent,
        bool includeTargetPaths,
        bool includeContextSectionPaths)
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (includeTargetPaths)
        {
            foreach (var path in CollectTargetPaths(request, parsedIntent))
            {
                paths.Add(path);
            }
        }

        if (includeContextSectionPaths)
        {
            foreach (var path in CollectContextSectionPaths(request, parsedIntent))
            {
                paths.Add(path);
            }
        }

        return paths.ToArray();
    }

    /// <summary>
    /// Union of the two lists without blanks, de-duplicated case-insensitively; callers pass
    /// already-normalized paths, so no normalization happens here.
    /// </summary>
    private static string[] BuildExplicitPaths(
        IReadOnlyList<string> targetPaths,
        IReadOnlyList<string> contextSectionPaths,
        bool includeTargetPaths,
        bool includeContextSectionPaths)
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (includeTargetPaths)
        {
            foreach (var path in targetPaths)
            {
                if (!string.IsNullOrWhiteSpace(path))
                {
                    paths.Add(path);
                }
            }
        }

        if (includeContextSectionPaths)
        {
            foreach (var path in contextSectionPaths)
            {
                if (!string.IsNullOrWhiteSpace(path))
                {
                    paths.Add(path);
                }
            }
        }

        return paths.ToArray();
    }

    /// <summary>
    /// Request target first, then parsed target; blank values are dropped and case-only duplicates
    /// collapse to one entry.
    /// </summary>
    private static string[] CollectTargetPaths(
        AgentRequest request,
        AgentIntent parsedIntent)
        => new[] { request.TargetPath, parsedIntent.TargetPath }
            .Select(NormalizePath)
            .OfType<string>()
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Sections from the request and the parsed intent are merged; summary sections are excluded so
    /// run summaries never become file scope.
    /// </summary>
    private static string[] CollectContextSectionPaths(
        AgentRequest request,
        AgentIntent parsedIntent)
        => request.RelevantSections
            .Concat(parsedIntent.RelevantSections)
            .Where(section => !ScaffoldRunHistory.IsSummarySection(section.Path))
            .Select(section => NormalizePath(section.Path))
            .OfType<string>()
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Decides whether IDE or context files may scope a task. Selected text wins at once; otherwise
    /// the objective must refer to the file, by "@", a phrase such as "this file", or by naming a
    /// path or file name.
    /// </summary>
    private static bool ShouldHonorAmbientFileContextAsScope(
        string objective,
        AgentIdeSelectionContext? selection,
        IReadOnlyList<string> contextPaths)
    {
        if (!string.IsNullOrWhiteSpace(selection?.Content))
        {
            return true;
        }

        // Without an objective or candidate paths there is nothing to match, so the ambient
        // context is rejected.
        if (string.IsNullOrWhiteSpace(objective) || contextPaths.Count == 0)
        {
            return false;
        }

        if (objective.Contains('@') ||
            objective.Contains("this file", StringComparison.OrdinalIgnoreCase) ||
            objective.Contains("current file", StringComparison.OrdinalIgnoreCase) ||
            objective.Contains("active file", StringComparison.OrdinalIgnoreCase) ||
            objective.Contains("selected", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Matches either the full path or its file name, so "fix tests in OrderService.cs" accepts
        // "src/Orders/OrderService.cs".
        return contextPaths.Any(path =>
            objective.Contains(path, StringComparison.OrdinalIgnoreCase) ||
            objective.Contains(Path.GetFileName(path), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Refactor and Tests are the only task types whose ambient file context needs the objective's
    /// support before it counts as scope.
    /// </summary>
    private static bool IsAmbientScopeOverridableWriteTask(TaskType taskType)
        => taskType is TaskType.Refactor or TaskType.Tests;

    /// <summary>
    /// True when an IDE target path exists or any non-summary context section carries a path; used
    /// both for the Modify inspection rule and to veto output-only targets.
    /// </summary>
    private static bool HasAnchoredExplicitFileContext(
        AgentRequest request,
        AgentIntent parsedIntent)
    {
        if (!string.IsNullOrWhiteSpace(parsedIntent.IdeAction?.TargetPath) ||
            !string.IsNullOrWhiteSpace(request.Context?.IdeAction?.TargetPath))
        {
            return true;
        }

        return request.RelevantSections
            .Concat(parsedIntent.RelevantSections)
            .Any(section => !string.IsNullOrWhiteSpace(section.Path) &&
                            !ScaffoldRunHistory.IsSummarySection(section.Path));
    }

    /// <summary>
    /// Picks the first non-blank of the parsed output path, the request target and the parsed
    /// target, normalized; every branch returns that same value.
    /// </summary>
    private static string? ResolveOutputTargetPath(
        AgentRequest request,
        AgentIntent parsedIntent,
        bool repoScoped,
        TaskType taskType,
        string objective,
        AgentIdeSelectionContext? selection)
    {
        var outputTargetPath = NormalizePath(parsedIntent.OutputPath)
                               ?? NormalizePath(request.TargetPath)
                               ?? NormalizePath(parsedIntent.TargetPath);

        if (string.IsNullOrWhiteSpace(outputTargetPath))
        {
            return outputTargetPath;
        }

        if (taskType != TaskType.Modify &&
            taskType != TaskType.Fix &&
            taskType != TaskType.Generate)
        {
            return outputTargetPath;
        }

        return outputTargetPath;
    }

    /// <summary>
    /// Classes the target as a pure output artifact only for repo-scoped Refactor and Tests tasks
    /// with no anchored file context and no selection.
    /// </summary>
    private static bool IsOutputOnlyTargetPath(
        string? targetPath,
        AgentRequest request,
        AgentIntent parsedIntent,
        bool repoScoped,
        TaskType taskType,
        string objective,
        AgentIdeSelectionContext? selection)
    {
        if (string.IsNullOrWhiteSpace(targetPath) ||
            !repoScoped ||
            !IsAmbientScopeOverridableWriteTask(taskType) ||
            HasAnchoredExplicitFileContext(request, parsedIntent) ||
            !string.IsNullOrWhiteSpace(selection?.Content))
        {
            return false;
        }

        // Both the full target path and its bare file name are tried, so "write an audit report to
        // Findings.md" names "docs/Findings.md".
        var fileName = Path.GetFileName(targetPath);
        var mentionsTarget = objective.Contains(targetPath, StringComparison.OrdinalIgnoreCase) ||
                             objective.Contains(fileName, StringComparison.OrdinalIgnoreCase);
        var mentionsOutputIntent = OutputArtifactObjectiveRegex.IsMatch(objective) ||
                                   objective.Contains("new file", StringComparison.OrdinalIgnoreCase) ||
                                   objective.Contains("document", StringComparison.OrdinalIgnoreCase) ||
                                   objective.Contains("report", StringComparison.OrdinalIgnoreCase) ||
                                   objective.Contains("audit", StringComparison.OrdinalIgnoreCase);

        // Both conditions are needed: naming the file alone keeps it as a mutation target, and
        // output wording without the file name does too.
        return mentionsTarget && mentionsOutputIntent;
    }

    /// <summary>
    /// Blank or null intent kinds are not repository-scoped; the comparison ignores case.
    /// </summary>
    private static bool IsRepositoryScoped(string? intentKind)
    {
        if (string.IsNullOrWhiteSpace(intentKind))
        {
            return false;
        }

        return string.Equals(intentKind, "RepoModify", StringComparison.OrdinalIgnoreCase)
               || string.Equals(intentKind, "RepoPlan", StringComparison.OrdinalIgnoreCase)
               || string.Equals(intentKind, "InlineEdit", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRepositoryAnalysis(string? intentKind)
        => string.Equals(intentKind, "RepoAnalysis", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Write task types; Question and Plan are excluded, so they rely on a repo-scoped intent for
    /// planning rules.
    /// </summary>
    private static bool IsWriteTask(TaskType taskType)
        => taskType == TaskType.Modify
           || taskType == TaskType.Fix
           || taskType == TaskType.Generate
           || taskType == TaskType.Refactor
           || taskType == TaskType.Tests;

    /// <summary>
    /// Blank input becomes null so that ?? chains skip to the next candidate; otherwise trims and
    /// turns backslashes into slashes, e.g. " src\Api\A.cs" gives "src/Api/A.cs".
    /// </summary>
    private static string? NormalizePath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim().Replace('\\', '/');
    }

    /// <summary>
    /// Returns the input unchanged when there are no files, no objective or no path-like keywords;
    /// once keywords exist, a file must contain at least one of them, so a result can shrink to
    /// empty.
    /// </summary>
    private static IReadOnlyList<string> FilterResolverResultsByObjective(IReadOnlyList<string> resolvedFiles, string objective)
    {
        if (resolvedFiles.Count == 0 || string.IsNullOrWhiteSpace(objective))
        {
            return resolvedFiles;
        }

        var keywords = ExtractPathKeywords(objective);
        if (keywords.Count == 0)
        {
            return resolvedFiles;
        }

        return resolvedFiles
            .Where(file => !string.IsNullOrWhiteSpace(file) &&
                          keywords.Any(keyword =>
                              file.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }

    /// <summary>
    /// Example: "Update UserService.cs and tests" splits on the dot into "Update", "UserService",
    /// "cs", "and", "tests"; only "UserService" has an inner capital and survives as a keyword.
    /// </summary>
    private static IReadOnlyList<string> ExtractPathKeywords(string objective)
    {
        var keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var words = objective.Split(
            [' ', '\t', '\n', '\r', ',', '.', '!', '?', ':', ';', '"', '\''],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var word in words)
        {
            var trimmed = word.Trim();
            // Words shorter than three characters or listed as stop words are skipped before the
            // path-likeness test.
            if (string.IsNullOrWhiteSpace(trimmed) || IsStopWord(trimmed) || trimmed.Length < 3)
            {
                continue;
            }

            if (trimmed.Length > 50)
            {
                continue;
            }

            if (!IsExplicitPathKeyword(trimmed))
            {
                continue;
            }

            // A word of digits only passes the path-likeness test through its digits but is
            // dropped here, so bare numbers never filter files.
            if (!trimmed.All(char.IsDigit))
            {
                keywords.Add(trimmed);
            }
        }
        return keywords.ToArray();
    }

    /// <summary>
    /// Counts a word as path-like when it has a dot, underscore, hyphen, digit or a capital after
    /// its first letter, so "OrderService" and "v2" qualify while "Update" and "tests" do not.
    /// </summary>
    private static bool IsExplicitPathKeyword(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (value.Contains('.', StringComparison.Ordinal) ||
            value.Contains('_', StringComparison.Ordinal) ||
            value.Contains('-', StringComparison.Ordinal) ||
            value.Any(char.IsDigit) ||
            value.Skip(1).Any(char.IsUpper))
        {
            return true;
        }

        // Otherwise a word qualifies only if it contains a slash and one of its segments carries a
        // dot, digit or inner capital.
        if (!value.Contains('/', StringComparison.Ordinal))
        {
            return false;
        }

        return value
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(segment => segment.Contains('.', StringComparison.Ordinal) ||
                            segment.Any(char.IsDigit) ||
                            segment.Skip(1).Any(char.IsUpper));
    }

    /// <summary>
    /// Common English filler words plus a few task words; a match here keeps the word out of the
    /// keyword set whatever its casing.
    /// </summary>
    private static bool IsStopWord(string word)
    {
        return word.Length <= 2
               || string.Equals(word, "the", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "and", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "for", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "all", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "new", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "any", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "are", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "not", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "but", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "can", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "has", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "had", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "was", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "were", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "will", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "with", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "from", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "this", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "that", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "each", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "every", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "into", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "your", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "been", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "some", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "could", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "would", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "should", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "named", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "called", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "using", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "based", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "about", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "where", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "which", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "their", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "there", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "these", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "those", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "while", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "after", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "before", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "during", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "without", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "through", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "between", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "against", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "because", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "improvement", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "potential", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "document", StringComparison.OrdinalIgnoreCase)
               || string.Equals(word, "documentation", StringComparison.OrdinalIgnoreCase);
    }

}
