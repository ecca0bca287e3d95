/*
 * Helpers for the orchestrator's review, safety and grounding stages. One path works out which
 * files a turn changed, either from plan step results or from a single execution's response and
 * intent. That file list feeds the review scope, the safety checks and a diagnostics-based
 * validation summary. A second path promotes files found during investigation into the turn's
 * scope: it checks each file exists under the workspace root, picks a new target from keywords in
 * the prompt, and reads the chosen files from disk as context sections. Small predicates decide
 * policy gating, direct answers and clarification replies for scaffolding. The only instance state
 * used is the policy control service in the audit summary and the instance methods that read the
 * workspace.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Encodings.Web;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Patching;
using GarneTo.Api.Core.Agent.Verification;
using GarneTo.Cloud.ModelGateway;

namespace GarneTo.Api.Core.Agent;

public sealed partial class AgentOrchestrator : IAgentOrchestrator
{
    /// <summary>
    /// Builds a one-line audit summary of the request. Input is preferred and OriginalInput is the
    /// fallback. Text over 220 characters is cut to 220 plus "...", so a 300-character prompt
    /// becomes 223 characters. Redaction runs on that shortened text only.
    /// </summary>
    private string BuildAuditPromptSummary(AgentRequest request)
    {
        var rawInput = string.IsNullOrWhiteSpace(request.Input) ? request.OriginalInput : request.Input;
        if (string.IsNullOrWhiteSpace(rawInput))
        {
            return "No input was provided.";
        }

        // Trimming happens before line breaks become spaces, so only interior breaks remain. A
        // CRLF pair becomes two spaces, as in "a\r\nb" turning into "a  b".
        var collapsed = rawInput.Trim().Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);
        var summary = collapsed.Length <= 220 ? collapsed : collapsed[..220] + "...";
        return _policyControlService.Redact(summary);
    }

    /// <summary>
    /// Takes files from the first non-empty source, in this order: changedFiles, the scope
    /// decision, the request's autonomy changed files, the intent's discovered files, then the
    /// intent's single target path. Sources are never merged. The result is deduplicated and sorted
    /// case-insensitively, and is empty when every source is empty.
    /// </summary>
    private static IReadOnlyList<string> ResolveReviewScope(
        AgentScopeDecision scopeDecision,
        AgentRequest request,
        AgentIntent intent,
        IReadOnlyList<string> changedFiles)
    {
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in changedFiles)
        {
            var normalized = NormalizePath(file);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                files.Add(normalized);
            }
        }

        if (files.Count == 0)
        {
            foreach (var file in scopeDecision.Files)
            {
                var normalized = NormalizePath(file);
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    files.Add(normalized);
                }
            }
        }

        if (files.Count == 0)
        {
            foreach (var file in request.Autonomy?.ChangedFiles ?? Array.Empty<string>())
            {
                var normalized = NormalizePath(file);
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    files.Add(normalized);
                }
            }
        }

        if (files.Count == 0)
        {
            foreach (var file in intent.DiscoveredFiles)
            {
                var normalized = NormalizePath(file);
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    files.Add(normalized);
                }
            }
        }

        if (files.Count == 0 && !string.IsNullOrWhiteSpace(intent.TargetPath))
        {
            // This path is added without the blank check used above; the final filter drops it if
            // normalizing leaves it blank.
            files.Add(NormalizePath(intent.TargetPath));
        }

        // Sorting makes the scope order stable whichever source supplied it.
        return files.Where(file => !string.IsNullOrWhiteSpace(file)).OrderBy(file => file, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// A top-level diff wins outright. Otherwise the non-blank per-result diffs are joined with a
    /// blank line between them. Null means no diff anywhere, including when Results is null.
    /// </summary>
    private static string? TryExtractReviewDiff(AgentResponse response)
    {
        if (!string.IsNullOrWhiteSpace(response.Diff))
        {
            return response.Diff;
        }

        var diffs = response.Results?
            .Where(result => !string.IsNullOrWhiteSpace(result.Diff))
            .Select(result => result.Diff)
            .ToArray();

        // This pattern covers both a null Results, which leaves diffs null, and a Results list
        // with no usable diffs.
        if (diffs is not { Length: > 0 })
        {
            return null;
        }

        return string.Join("\n\n", diffs);
    }

    /// <summary>
    /// Only a resolved Review is rerouted, and only when the caller did not explicitly request
    /// Review. (Review, null) gives Generate, (Review, Review) stays Review, and (Fix, anything)
    /// stays Fix.
    /// </summary>
    internal static TaskType RouteForReview(TaskType resolved, TaskType? requested)
    {
        if (resolved != TaskType.Review)
        {
            return resolved;
        }
        if (requested is TaskType.Review)
        {
            return resolved;
        }
        return TaskType.Generate;
    }

    /// <summary>
    /// Reports at most the first three findings, in the order the summary lists them. Example:
    /// "Review completed. Risk level: High. Top findings: a.cs: x | b.cs: y".
    /// </summary>
    private static string BuildReviewContent(CodeReviewSummary summary)
    {
        if (summary.Findings.Count == 0)
        {
            return "Review completed with no findings in the bounded scope.";
        }

        var topFindings = summary.Findings
            .Take(3)
            .Select(finding => $"{finding.File}: {finding.Message}")
            .ToArray();

        return $"Review completed. Risk level: {summary.RiskLevel}. Top findings: {string.Join(" | ", topFindings)}";
    }

    /// <summary>
    /// Turns editor diagnostics into a failing validation summary for the repair loop. Null means
    /// there is nothing blocking: no diagnostics, or none with severity "error".
    /// </summary>
    private static ValidationSummary? BuildValidationFromDiagnostics(IReadOnlyList<WorkspaceDiagnostic>? diagnostics)
    {
        if (diagnostics is null || diagnostics.Count == 0)
        {
            return null;
        }

        // Severity matches case-insensitively. Line and column are clamped to at least 1, so 0 or
        // -1 becomes 1. At most 120 errors are kept, in input order.
        var hardErrors = diagnostics
            .Where(d => string.Equals(d.Severity, "error", StringComparison.OrdinalIgnoreCase))
            .Select(d => new ValidationDiagnosticError
            {
                File = NormalizePath(d.File),
                Line = Math.Max(1, d.Line),
                Column = Math.Max(1, d.Column),
                Message = d.Message,
                Code = d.Code ?? string.Empty,
            })
            .Take(120)
            .ToArray();

        // Warnings/infos belong in the editor story, not the blocking repair loop.
        if (hardErrors.Length == 0)
        {
            return null;
        }

        // The summary always marks failure with zero repair passes, because no command was run to
        // produce it. Recommended files are distinct case-insensitively. Suggested fixes come from
        // the first 20 errors only and include the code when one is present.
        return new ValidationSummary
        {
            Success = false,
            Errors = hardErrors,
            Commands = Array.Empty<ValidationCommandExecution>(),
            RecommendedFiles = hardErrors
                .Select(error => NormalizePath(error.File))
                .Where(file => !string.IsNullOrWhiteSpace(file))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            SuggestedFixes = hardErrors
                .Take(20)
                .Select(error => string.IsNullOrWhiteSpace(error.Code)
                    ? $"Fix {error.Message}"
                    : $"Fix {error.Code}: {error.Message}")
                .ToArray(),
            RepairPasses = 0,
            MaxRepairPasses = 0
        };
    }

    /// <summary>
    /// Each field falls back in turn. Objective uses Input, then the default text. OriginalInput
    /// uses itself, then Input, then the default. TargetPath uses the request's path, then the
    /// first scoped file, which is null for an empty list. High-risk approval is true only when the
    /// flag is explicitly true.
    /// </summary>
    private static AgentIntent BuildRequestIntentForReview(AgentRequest request, IReadOnlyList<string> scopedFiles) => new()
    {
        SessionId = request.SessionId,
        Objective = string.IsNullOrWhiteSpace(request.Input) ? "Review applied changes" : request.Input,
        OriginalInput = string.IsNullOrWhiteSpace(request.OriginalInput) ? (string.IsNullOrWhiteSpace(request.Input) ? "Review applied changes" : request.Input) : request.OriginalInput,
        TargetPath = !string.IsNullOrWhiteSpace(request.TargetPath) ? request.TargetPath : scopedFiles.FirstOrDefault(),
        IdeAction = request.Context?.IdeAction,
        RelevantSections = request.RelevantSections,
        DiscoveredFiles = scopedFiles,
        Diagnostics = request.Diagnostics,
        UseLocal = request.UseLocal,
        HighRiskApprovalGranted = request.SafetyApproval?.HighRiskApproved == true,
    };

    /// <summary>
    /// An explicit-review response reports no changed files. A "modify" result counts only when its
    /// content lacks the no-change marker. "generate" and "fix" results always count, and other
    /// types are ignored.
    /// </summary>
    private static IReadOnlyList<string> ExtractChangedFilesFromPlanExecution(
        IReadOnlyList<PlanStep> steps,
        AgentResponse response)
    {
        if (response.RequiresExplicitReview)
        {
            return Array.Empty<string>();
        }

        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var result in response.Results ?? Array.Empty<PlanStepResult>())
        {
            if (string.IsNullOrWhiteSpace(result.TargetPath))
            {
                continue;
            }

            if (string.Equals(result.Type, "modify", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsNoChangeMessage(result.Content))
                {
                    files.Add(NormalizePath(result.TargetPath));
                }

                continue;
            }

            if (string.Equals(result.Type, "generate", StringComparison.OrdinalIgnoreCase)
                || string.Equals(result.Type, "fix", StringComparison.OrdinalIgnoreCase))
            {
                files.Add(NormalizePath(result.TargetPath));
            }
        }

        if (files.Count > 0)
        {
            return files.ToArray();
        }

        // Results existed but none qualified, for example a single "modify" result saying no
        // changes were necessary. That yields an empty list rather than the plan-step fallback
        // below.
        if ((response.Results?.Count ?? 0) > 0)
        {
            return Array.Empty<string>();
        }

        // Fallback for malformed/failed plan executions where explicit results were not emitted.
        // Never use this in success responses where results[] exists.
        foreach (var step in steps)
        {
            if (!string.IsNullOrWhiteSpace(step.TargetPath))
            {
                files.Add(NormalizePath(step.TargetPath));
            }
        }

        // Step targets are deduplicated case-insensitively in the same set, so a plan listing the
        // same file twice yields it once.
        return files.ToArray();
    }

    /// <summary>
    /// Single-task counterpart of the plan extraction. Generate and explicit-review responses yield
    /// nothing. A Modify or Fix whose content carries the no-change marker, or whose response type
    /// is conflict, partial_update or fallback_required, also yields nothing. Otherwise the
    /// intent's mutation paths are returned; any other task type returns empty.
    /// </summary>
    private static IReadOnlyList<string> ExtractChangedFilesFromSingleExecution(
        TaskType taskType,
        AgentResponse response,
        AgentIntent intent)
    {
        if (taskType == TaskType.Generate)
        {
            return Array.Empty<string>();
        }

        if (response.RequiresExplicitReview)
        {
            return Array.Empty<string>();
        }

        if (taskType is TaskType.Modify or TaskType.Fix or TaskType.Generate)
        {
            if (IsNoChangeMessage(response.Content)
                || string.Equals(response.Type, "conflict", StringComparison.OrdinalIgnoreCase)
                || string.Equals(response.Type, "partial_update", StringComparison.OrdinalIgnoreCase)
                || string.Equals(response.Type, "fallback_required", StringComparison.OrdinalIgnoreCase))
            {
                return Array.Empty<string>();
            }
        }

        return taskType is TaskType.Modify or TaskType.Generate or TaskType.Fix
            ? ResolveMutationPaths(intent)
            : (IReadOnlyList<string>)Array.Empty<string>();
    }

    /// <summary>
    /// Same gating as the single-execution extraction, except RequiresExplicitReview is not
    /// checked. When the executed result carries concrete edit targets, those are returned in
    /// preference to the intent's mutation paths.
    /// </summary>
    private static IReadOnlyList<string> ExtractChangedFilesForSafety(
        TaskType taskType,
        AgentResponse response,
        AgentIntent intent,
        object? executedResult = null)
    {
        if (taskType == TaskType.Generate)
        {
            return Array.Empty<string>();
        }

        if (taskType is TaskType.Modify or TaskType.Fix or TaskType.Generate)
        {
            if (IsNoChangeMessage(response.Content)
                || string.Equals(response.Type, "conflict", StringComparison.OrdinalIgnoreCase)
                || string.Equals(response.Type, "partial_update", StringComparison.OrdinalIgnoreCase)
                || string.Equals(response.Type, "fallback_required", StringComparison.OrdinalIgnoreCase))
            {
                return Array.Empty<string>();
            }
        }

        // Past the gate above, only Modify and Fix can still reach the path lookups.
        if (taskType is not (TaskType.Modify or TaskType.Generate or TaskType.Fix))
        {
            return Array.Empty<string>();
        }

        var editedPaths = ExtractEditedPaths(executedResult);
        if (editedPaths.Count > 0)
        {
            return editedPaths;
        }

        return ResolveMutationPaths(intent);
    }

    /// <summary>
    /// Only a ModifyResult with at least one edit yields paths. Blanks are filtered both before and
    /// after normalizing. Duplicates are removed case-insensitively, keeping the first-seen order.
    /// </summary>
    private static IReadOnlyList<string> ExtractEditedPaths(object? executedResult)
    {
        if (executedResult is not ModifyResult modifyResult)
        {
            return Array.Empty<string>();
        }

        if (modifyResult.Edits is null || modifyResult.Edits.Count == 0)
        {
            return Array.Empty<string>();
        }

        return modifyResult.Edits
            .Select(edit => edit.TargetPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Case-insensitive substring match on the fixed no-change phrase. Null or blank content
    /// returns false, so empty content is still treated as a change.
    /// </summary>
    private static bool IsNoChangeMessage(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        return content.Contains("No changes were necessary", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every task type except Generate is subject to this policy; the intent does not affect the
    /// result.
    /// </summary>
    private static bool ShouldEvaluateApplyTaskTypePolicy(TaskType taskType, AgentIntent intent)
    {
        return taskType is not TaskType.Generate;
    }

    /// <summary>
    /// Only Modify and Fix are checked against the target path policy.
    /// </summary>
    private static bool ShouldEvaluateTargetPathPolicy(TaskType taskType, AgentIntent intent)
    {
        return taskType is TaskType.Modify or TaskType.Fix;
    }

    /// Carrier-pool files the turn investigated, bounded and existence-checked against
    /// the workspace.
    internal static string[] PromotableInvestigatedFiles(
        IReadOnlyList<string>? rootCauseSites,
        IReadOnlyList<string>? discoveredFiles,
        string workspaceRoot)
    {
        // Root-cause sites come before discovered files, so after deduplication they win when the
        // MaxPromotedInvestigationScopeFiles cap cuts the list.
        return (rootCauseSites ?? Array.Empty<string>())
            .Concat(discoveredFiles ?? Array.Empty<string>())
            .Select(path => ScopedSectionPathRules.NormalizePath(path))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Where(path => InvestigatedFileExistsInWorkspace(workspaceRoot, path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxPromotedInvestigationScopeFiles)
            .ToArray();
    }

    /// True when an executed investigation fixed a file outside the pre-investigation
    /// scope — concrete evidence that the current target is not where the change belongs.
    /// A promoted file that merely echoes the current target is not a relocation.
    internal static bool InvestigationRelocatesTheTarget(
        IReadOnlyList<string> scopeFiles,
        IReadOnlyList<string> promotedFiles,
        string? currentTarget,
        IReadOnlyList<string>? rootCauseSites)
    {
        // Any of three conditions is enough. An empty pre-investigation scope always counts. A
        // promoted file outside the scope counts: scope [a.cs] with promoted [a.cs, b.cs] is true.
        // A current target that matches none of the root-cause sites counts: target a.cs with
        // sites [c.cs] is true. With an empty promoted list and a non-empty scope, only the third
        // condition can apply.
        return scopeFiles.Count == 0
            || !promotedFiles.All(file => scopeFiles.Contains(file, StringComparer.OrdinalIgnoreCase))
            || (rootCauseSites is { Count: > 0 }
                && !string.IsNullOrWhiteSpace(currentTarget)
                && !rootCauseSites.Any(site => RootCauseSiteResolver.RefersToSameFile(currentTarget!, site)));
    }

    /// Evidence-driven mid-turn scope expansion, shared by instruction and history turns.
    /// Returns the promoted scope files + a refreshed target path when a root-cause
    /// refinement produced discovered/site files that exist in the workspace. Never expands
    /// for non-repository-scoped intents. Returns null when there's nothing to expand
    /// into — caller keeps the original scope.
    private (IReadOnlyList<string> ScopeFiles, string TargetPath)? TryPromoteInvestigatedScope(
        AgentRequest request,
        AgentIntent intent,
        string intentKind)
    {
        // Chat, explain-only and other non-repository intent kinds keep their original scope.
        if (!IsRepositoryScopedIntentKind(intentKind))
        {
            return null;
        }

        // Existence checks need a root, so without one nothing can be promoted.
        var workspaceRoot = request.Context?.WorkspaceRoot;
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return null;
        }

        var promotedFiles = PromotableInvestigatedFiles(intent.RootCauseSites, intent.DiscoveredFiles, workspaceRoot);

        if (promotedFiles.Length == 0)
        {
            return null;
        }

        // Promote a carrier-pool discovery as the new scope target. Prefer the file whose stem
        // contains a camel-cased identifier from the user's prompt. Fall back to the first
        // promoted file only when no stem matches.
        var prompt = intent.Objective ?? request.Input ?? string.Empty;
        // A keyword must be at least four characters long and have an uppercase letter after its
        // first character. In "fix the OrderService bug", only "OrderService" qualifies; "Fix" is
        // too short and "Order" has no inner capital.
        var keywords = prompt
            .Split(new[] { ' ', '\t', '\n', '\r', ',', '.', '!', '?', ':', ';', '"', '\'', '(', ')' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(word => word.Length >= 4 && word.Skip(1).Any(char.IsUpper))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The comparison uses the file stem without its extension, so "src/OrderServiceImpl.cs"
        // matches the keyword "OrderService". Promoted-file order decides ties.
        var newTarget = promotedFiles
            .FirstOrDefault(file => keywords.Any(keyword =>
                Path.GetFileNameWithoutExtension(file).Contains(keyword, StringComparison.OrdinalIgnoreCase)))
            ?? promotedFiles[0];

        return (promotedFiles, newTarget);
    }

    /// IsExecutionMode-safe content reader for promoted scope files. Reads each file from
    /// disk directly and returns CodeContextSections ready to merge into the RAG result.
    private List<CodeContextSection> BuildExecutionGroundingSections(
        string? workspaceRoot,
        IReadOnlyList<string> files)
    {
        // Returns an empty list rather than null for a missing root, no files, or a root that
        // cannot be resolved, so callers can always merge the result.
        var sections = new List<CodeContextSection>();
        if (string.IsNullOrWhiteSpace(workspaceRoot) || files.Count == 0)
        {
            return sections;
        }

        string rootFull;
        try
        {
            rootFull = Path.GetFullPath(workspaceRoot);
        }
        catch
        {
            return sections;
        }

        // The trailing separator stops a sibling folder from passing the containment check.
        // Without it, "/ws-other/x.cs" would start with "/ws".
        var rootPrefix = rootFull.EndsWith(Path.DirectorySeparatorChar) ? rootFull : rootFull + Path.DirectorySeparatorChar;

        // Up to 4 files so root-cause chains (e.g. event emitter, model, view) are loaded
        // into context together, avoiding partial multi-file patch outcomes.
        const int MaxReadFilesPerCall = 4;
        // The cap is applied before blank entries are skipped, so a blank entry still uses up one
        // of the four slots.
        foreach (var relativePath in files.Take(MaxReadFilesPerCall))
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                continue;
            }

            try
            {
                // Forward slashes are converted before resolving. A path like "../secret.txt"
                // resolves outside the root and is rejected by the prefix check below.
                var candidatePath = Path.GetFullPath(Path.Combine(
                    rootFull,
                    relativePath.Replace('/', Path.DirectorySeparatorChar)));
                // The containment check ignores case, and files that do not exist are skipped
                // without an error.
                if (!candidatePath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)
                    || !File.Exists(candidatePath))
                {
                    continue;
                }

                var content = File.ReadAllText(candidatePath);
                // Empty files add no section.
                if (string.IsNullOrEmpty(content))
                {
                    continue;
                }

                // Bound the section so a runaway file doesn't swamp the prompt.
                var trimmedContent = content.Length > 20000
                    ? content[..20000]
                    : content;

                // The path is stored with forward slashes whatever the platform. EndLine counts
                // newlines in the trimmed text plus one, so "a\nb\n" gives 3. The 20000-character
                // cut can end partway through a line.
                sections.Add(new CodeContextSection
                {
                    Path = relativePath.Replace('\\', '/'),
                    Purpose = "resolved_file_content",
                    Source = "investigation_promotion",
                    StartLine = 1,
                    EndLine = trimmedContent.Count(c => c == '\n') + 1,
                    Content = trimmedContent,
                });
            }
            catch
            {
                // File read failed (permissions/race); skip and continue.
            }
        }

        return sections;
    }

    /// True when the promoted path actually exists under the current workspace. Paths that
    /// resolve outside the workspace root are treated as not promotable.
    private static bool InvestigatedFileExistsInWorkspace(string workspaceRoot, string relativePath)
    {
        // Applies the same root-prefix containment rule as the grounding reader. Directories fail
        // File.Exists, and any exception from path resolution counts as not existing.
        try
        {
            var rootFull = Path.GetFullPath(workspaceRoot);
            var rootPrefix = rootFull.EndsWith(Path.DirectorySeparatorChar) ? rootFull : rootFull + Path.DirectorySeparatorChar;
            var candidate = Path.GetFullPath(Path.Combine(rootFull, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            return candidate.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)
                && File.Exists(candidate);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Read-only kinds come from the canonical envelope; a missing envelope or blank kind is not
    /// read-only.
    /// </summary>
    private static bool IsReadOnlyGenerateIntent(AgentIntent intent)
    {
        var kind = intent.CanonicalEnvelope?.Intent.Kind;
        if (string.IsNullOrWhiteSpace(kind))
        {
            return false;
        }

        return string.Equals(kind, "RepoAnalysis", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "Explain", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "ExampleOnly", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Five fixed kinds, matched case-insensitively, plus any kind the classifier treats as
    /// scaffolding. A blank kind is never repository-scoped.
    /// </summary>
    private static bool IsRepositoryScopedIntentKind(string? intentKind)
    {
        if (string.IsNullOrWhiteSpace(intentKind))
        {
            return false;
        }

        return string.Equals(intentKind, "RepoModify", StringComparison.OrdinalIgnoreCase)
            || string.Equals(intentKind, "RepoPlan", StringComparison.OrdinalIgnoreCase)
            || string.Equals(intentKind, "InlineEdit", StringComparison.OrdinalIgnoreCase)
            || string.Equals(intentKind, "RepoAnalysis", StringComparison.OrdinalIgnoreCase)
            || string.Equals(intentKind, "RunCommand", StringComparison.OrdinalIgnoreCase)
            || CanonicalIntentClassifier.IsScaffoldIntentKind(intentKind);
    }

    internal static string AppendPlanToReason(string reason, string? candidatePlan)
    {
        // Never overwrite the model's real reason.
        return reason;
    }

    /// <summary>
    /// An explicit non-Generate task or any diagnostic always keeps tool execution.
    /// </summary>
    internal static bool ShouldForceDirectAnswer(
        bool isExecutionMode,
        bool hasExplicitNonGenerateTask,
        int diagnosticsCount,
        string intentKind,
        bool nothingToScope)
    {
        if (hasExplicitNonGenerateTask || diagnosticsCount > 0)
        {
            return false;
        }

        // In execution mode, "Explain" with nothing to scope answers directly, while "RepoModify"
        // never does. In history mode, any non-repository kind answers directly. "RepoModify" with
        // nothing to scope also answers directly, but a scaffold kind never does through this
        // path.
        var repositoryScoped = IsRepositoryScopedIntentKind(intentKind);
        if (isExecutionMode)
        {
            // Instruction turns may answer directly only when there is genuinely nothing to
            // scope — chat, explain-only, static conversation.
            return !repositoryScoped && nothingToScope;
        }

        // History turns keep repository-scoped turns in tool execution, but a
        // repository-scoped (non-scaffold) turn whose context resolved to nothing to scope
        // answers directly.
        return !repositoryScoped || (nothingToScope && !CanonicalIntentClassifier.IsScaffoldIntentKind(intentKind));
    }

    /// <summary>
    /// Null means scaffolding may proceed. A missing root asks the user for a folder, and an
    /// existing folder with source files asks whether to start fresh or add to it. A root path that
    /// does not exist yet returns null.
    /// </summary>
    private AgentResponse? BuildScaffoldWorkspaceClarification(string? workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return ScaffoldClarificationResponse(
                "To build a new app I need a project folder to put it in. Open or create a folder first (in the desktop app, click **New App**), then ask me again and I'll build it there.");
        }

        // The existence check comes first, so the source-file scan only runs on a real directory.
        if (Directory.Exists(workspaceRoot) && !FromScratchCreationSignals.WorkspaceHasNoSourceFiles(workspaceRoot))
        {
            return ScaffoldClarificationResponse(
                "This project folder already has files in it, so I didn't want to build a "
                + "brand-new app on top of your existing code and risk overwriting it. How "
                + "would you like to proceed?\n\n"
                + "- **Start fresh** — open or create an EMPTY folder (in the desktop app, "
                + "click **New App**) and I'll scaffold the new app there.\n"
                + "- **Add to this project** — reply \"add it to the existing project\" and "
                + "I'll build into the current folder alongside what's already here.");
        }

        return null;
    }

    /// <summary>
    /// The same message fills every message field. The reply carries no diff and no changed files,
    /// with rollback off and the timeline on.
    /// </summary>
    private static AgentResponse ScaffoldClarificationResponse(string message)
    {
        return new AgentResponse
        {
            Type = "clarification_required",
            Status = "ClarificationRequired",
            FailureType = null,
            Content = message,
            Message = message,
            UserVisibleMessage = message,
            ClarificationMessage = message,
            NeedsClarification = true,
            Diff = null,
            ChangedFiles = Array.Empty<string>(),
            TimelineAvailable = true,
            RollbackAvailable = false
        };
    }

    /// <summary>
    /// Only the BoundedAutonomy mode counts as autonomous.
    /// </summary>
    internal static bool IsAutonomousExecutionMode(ExecutionModePolicyContext executionPolicy)
    {
        return executionPolicy.Summary.Mode == ExecutionPolicyMode.BoundedAutonomy;
    }

    private static CodeContextSection BuildRetrievalSection(
        string path,
        int? startLine,
        int? endLine,
        double score,
        string reason,
        string snippet,
        string mode)
    {
        // The retrieval mode is recorded as the section source, and a null snippet becomes empty
        // content.
        return new CodeContextSection
        {
            Path = path,
            StartLine = startLine,
            EndLine = endLine,
            Purpose = "codebase_retrieval",
            Source = mode,
            Content = snippet ?? string.Empty,
        };
    }

    /// <summary>
    /// Thin forwarder that exposes the private builder to tests unchanged.
    /// </summary>
    internal static CodeContextSection BuildRetrievalSectionForTest(
        string path,
        int? startLine,
        int? endLine,
        double score,
        string reason,
        string snippet,
        string mode)
        => BuildRetrievalSection(path, startLine, endLine, score, reason, snippet, mode);

    /// <summary>
    /// Plan counts as a write task alongside Generate, Modify and Fix.
    /// </summary>
    private static bool IsWriteTask(TaskType taskType)
    {
        return taskType is TaskType.Generate or TaskType.Modify or TaskType.Fix or TaskType.Plan;
    }

    internal static bool IsWriteTaskForTest(TaskType taskType) => IsWriteTask(taskType);

    /// <summary>
    /// Transient classification is left entirely to the provider failure classifier.
    /// </summary>
    internal static bool IsTransientExecutorFailure(Exception exception) =>
        GarneTo.Api.Infrastructure.LLM.ProviderFailureClassification.IsTransient(exception);
}
