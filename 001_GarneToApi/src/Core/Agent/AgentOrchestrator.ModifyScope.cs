/*
 * Helpers of the agent orchestrator that decide which files a modify-style request is scoped to,
 * prepare an intent for a planner-driven fallback, and turn modify results into diagnostics
 * summaries and user-facing outcomes. Scope resolution first builds a decision from the request's
 * own paths, and calls the canonical workspace resolver only when a write task comes back with no
 * files; non-repository requests get an empty decision with full confidence. After a change,
 * BuildDiagnosticDiffSummary compares baseline and post-change build errors by a composite key,
 * and ApplyDiagnosticDiff folds that comparison into the validation summary. The remaining static
 * helpers build messages, unapplied-change outcomes and repeatable fallback patch ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Narration;
using GarneTo.Api.Core.Agent.Patching.Engine.Batching;
using GarneTo.Api.Core.Agent.Patching.Planning;
using GarneTo.Api.Core.Agent.Recovery;
using CodeContextSection = GarneTo.Api.Contracts.Models.CodeContextSection;

namespace GarneTo.Api.Core.Agent;

public sealed partial class AgentOrchestrator : IAgentOrchestrator
{
    /// <summary>
    /// Picks the modify target in a fixed priority order, returning the first non-blank value: the
    /// request's TargetPath, then the parsed intent's, then the first section path with text among
    /// the request's sections, then among the intent's sections, and last the IDE action's target
    /// path. That last value is returned as is, so the result can be null or blank when nothing is
    /// set.
    /// </summary>
    private static string? ResolveModifyTargetPath(AgentRequest request, AgentIntent parsedIntent)
    {
        if (!string.IsNullOrWhiteSpace(request.TargetPath))
            return request.TargetPath;

        if (!string.IsNullOrWhiteSpace(parsedIntent.TargetPath))
            return parsedIntent.TargetPath;

        // Blank section paths are skipped rather than ending the search, so a list whose first
        // section has no path still yields a later section's path.
        var sectionPath = request.RelevantSections
            .Select(section => section.Path)
            .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
        if (!string.IsNullOrWhiteSpace(sectionPath))
            return sectionPath;

        sectionPath = parsedIntent.RelevantSections
            .Select(section => section.Path)
            .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
        if (!string.IsNullOrWhiteSpace(sectionPath))
            return sectionPath;

        return request.Context?.IdeAction?.TargetPath;
    }

    /// <summary>
    /// Copies the intent but clears everything tied to the editor or workspace (target path, IDE
    /// action, sections, discovered files, impact data, diagnostics), while keeping the session,
    /// objective, input, root-cause sites and the local and approval flags. Collections are reset
    /// to empty arrays, not null.
    /// </summary>
    private static AgentIntent StripAmbientScope(AgentIntent intent) => intent with
    {
        SessionId = intent.SessionId,
        Objective = intent.Objective,
        OriginalInput = intent.OriginalInput,
        TargetPath = null,
        IdeAction = null,
        RelevantSections = Array.Empty<CodeContextSection>(),
        DiscoveredFiles = Array.Empty<string>(),
        RootCauseSites = intent.RootCauseSites,
        DependencyImpact = null,
        ImpactAnalysis = null,
        Diagnostics = Array.Empty<WorkspaceDiagnostic>(),
        UseLocal = intent.UseLocal,
        HighRiskApprovalGranted = intent.HighRiskApprovalGranted
    };


    /// <summary>
    /// True only when the intent kind is repository scoped and the task type is one of Modify,
    /// Validate, Refactor, Debug or Test; every other combination returns false.
    /// </summary>
    internal static bool RequiresClientResolvedScope(string intentKind, TaskType taskType)
    {
        if (!IsRepositoryScopedIntentKind(intentKind))
            return false;
        return taskType is TaskType.Modify or TaskType.Validate or TaskType.Refactor or TaskType.Debug or TaskType.Test;
    }

    /// <summary>
    /// The client counts as having resolved scope when it sent a non-blank active file or at least
    /// one non-blank resolved file; a list holding only blank entries does not count.
    /// </summary>
    private static bool HasClientResolvedScope(CanonicalRequestEnvelope envelope) =>
        !string.IsNullOrWhiteSpace(envelope.Scope.ActiveFile) ||
        envelope.Scope.ResolvedFiles.Any(path => !string.IsNullOrWhiteSpace(path));

    /// <summary>
    /// The text checked is the first non-blank of original input, objective and raw request input,
    /// in that order.
    /// </summary>
    internal static bool IsFileCreationRequest(AgentRequest request, AgentIntent intent)
    {
        var source = !string.IsNullOrWhiteSpace(intent.OriginalInput)
            ? intent.OriginalInput
            : !string.IsNullOrWhiteSpace(intent.Objective)
                ? intent.Objective
                : request.Input;
        if (string.IsNullOrWhiteSpace(source))
            return false;

        var hasExplicitPath = ExplicitScopeReferenceRegex.IsMatch(source);
        var hasCreateVerb = ExplicitNewFileRegex.IsMatch(source) || NewFileActionRegex.IsMatch(source);
        // Both tests must pass: create wording without an explicit path reference, or a path with
        // no create wording, is not treated as a file-creation request.
        return hasCreateVerb && hasExplicitPath;
    }

    /// <summary>
    /// Despite the Async suffix, this runs synchronously and returns the result directly.
    /// </summary>
    private CanonicalScopeResolutionResult ResolveExecutionScopeOrDiscoverAsync(
        AgentRequest request,
        AgentIntent parsedIntent,
        CanonicalRequestEnvelope envelope,
        TaskType resolvedTaskType,
        bool isExecutionMode)
    {
        var resolved = ResolveExecutionScope(envelope, request, resolvedTaskType);

        // Non-write tasks keep the explicit-path result even when it has no files; write tasks
        // fall back to the workspace resolver only when the explicit decision is empty.
        if (!IsWriteTask(resolvedTaskType) || resolved.ScopeDecision.Files.Count > 0)
        {
            return resolved;
        }

        _logger.LogInformation(
            "Execution-mode write task has no client scoped files. Falling back to canonical workspace scope resolver. sessionId={SessionId} taskType={TaskType}",
            request.SessionId ?? "<none>",
            resolvedTaskType);

        return _canonicalScopeResolver.Resolve(
            request,
            parsedIntent,
            envelope,
            resolvedTaskType,
            isExecutionMode);
    }

    /// <summary>
    /// Builds the decision purely from what the request carries (steps, target path, sections,
    /// selection) and tags both the envelope and the result with the "explicit_path" source.
    /// </summary>
    private static CanonicalScopeResolutionResult ResolveExecutionScope(
        CanonicalRequestEnvelope envelope,
        AgentRequest request,
        TaskType resolvedTaskType)
    {
        // Input is preferred over OriginalInput whenever it is not null, so an empty Input string
        // still wins.
        var scopeDecision = BuildExecutionScopeDecision(
            request.Steps,
            request.TargetPath,
            request.RelevantSections,
            resolvedTaskType,
            request.Input ?? request.OriginalInput,
            request.Context?.IdeAction?.Selection);

        var resolvedEnvelope = CanonicalRequestEnvelopeAdapter.WithScopeDecision(
            envelope,
            scopeDecision,
            "explicit_path");

        return new CanonicalScopeResolutionResult(
            resolvedEnvelope,
            scopeDecision,
            "explicit_path",
            false);
    }


    /// <summary>
    /// True when either the intent or the request context carries an IDE target path; otherwise
    /// true when any section in the request or the intent passes the check below.
    /// </summary>
    private static bool HasAnchoredExplicitFileContext(AgentRequest request, AgentIntent intent)
    {
        if (!string.IsNullOrWhiteSpace(intent.IdeAction?.TargetPath) ||
            !string.IsNullOrWhiteSpace(request.Context?.IdeAction?.TargetPath))
        {
            return true;
        }

        // Rejects null sections, sections without a path, and sections whose purpose starts with
        // "llm_investigation" or equals "codebase_retrieval", or whose source equals either value,
        // ignoring case. For example, purpose "llm_investigation_step" is rejected, while a
        // section with a path and purpose "selection" is accepted.
        static bool IsWritableAnchoredSection(CodeContextSection section)
        {
            if (section is null || string.IsNullOrWhiteSpace(section.Path))
                return false;

            var purpose = section.Purpose ?? string.Empty;
            var source = section.Source ?? string.Empty;
            if (purpose.StartsWith("llm_investigation", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(purpose, "codebase_retrieval", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(source, "llm_investigation", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(source, "codebase_retrieval", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        return request.RelevantSections.Any(IsWritableAnchoredSection) ||
               intent.RelevantSections.Any(IsWritableAnchoredSection);
    }

    /// <summary>
    /// Runs the change planner for the target and, when the plan has operations, records the first
    /// executable batch on the intent along with how many operations remain. The intent comes back
    /// unchanged when the workspace root or target path is blank, the plan is null or empty, or
    /// batching yields no batch.
    /// </summary>
    private async Task<AgentIntent> PrepareModifyIntentForPlannerDrivenFallbackAsync(
        AgentRequest request,
        AgentIntent intent,
        CancellationToken cancellationToken)
    {
        var workspaceRoot = request.Context.WorkspaceRoot ?? string.Empty;
        // Null-coalescing is used here, so an empty request target path wins over the intent's
        // value and is then caught by the blank check below.
        var targetPath = request.TargetPath ?? intent.TargetPath ?? request.Context.IdeAction?.TargetPath ?? string.Empty;
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(targetPath))
            return intent;

        // Language is set to "csharp" only for a .cs extension, ignoring case, and is null
        // otherwise; approval is not required, and the session id also serves as the task id.
        var patchIntent = new Core.Agent.Patching.Engine.PatchIntent
        {
            WorkspaceRoot = workspaceRoot,
            TargetPath = targetPath,
            Objective = ExtractPlainUserObjective(request, intent),
            TaskType = TaskType.Modify,
            Language = Path.GetExtension(targetPath).Equals(".cs", StringComparison.OrdinalIgnoreCase) ? "csharp" : null,
            ActiveFile = request.Context.IdeAction?.TargetPath,
            SelectedText = request.Context.IdeAction?.Selection?.Content,
            SelectionStartLine = request.Context.IdeAction?.Selection?.StartLine,
            SelectionEndLine = request.Context.IdeAction?.Selection?.EndLine,
            RelevantSections = intent.RelevantSections,
            EstablishedCause = intent.EstablishedCause,
            EstablishedTestPath = intent.EstablishedTestPath,
            RequireApproval = false,
            SessionId = request.SessionId ?? string.Empty,
            ModelChangeOperation = request.PreClassifiedIntent?.ModelChangeOperation,
            TaskId = request.SessionId ?? string.Empty
        };

        var changePlanResult = await _changePlanner.BuildPlanAsync(patchIntent, cancellationToken);
        var planResult = changePlanResult;
        if (planResult.Plan is null || planResult.Plan.Operations.Count == 0)
            return intent;

        // Batches are built with the configured batch execution options, and only the first batch
        // is kept.
        var executableBatch = new ChangePlanBatcher()
            .CreateBatches(planResult.Plan, _patchBatchExecutionOptions)
            .FirstOrDefault();
        if (executableBatch is null)
            return intent;

        return intent with
        {
            SessionId = intent.SessionId,
            Objective = intent.Objective,
            OriginalInput = intent.OriginalInput,
            TargetPath = intent.TargetPath,
            IdeAction = intent.IdeAction,
            RelevantSections = intent.RelevantSections,
            DiscoveredFiles = intent.DiscoveredFiles,
            RootCauseSites = intent.RootCauseSites,
            DependencyImpact = intent.DependencyImpact,
            ImpactAnalysis = intent.ImpactAnalysis,
            Diagnostics = intent.Diagnostics,
            UseLocal = intent.UseLocal,
            HighRiskApprovalGranted = intent.HighRiskApprovalGranted,
            OperationBatchIndex = executableBatch.BatchIndex,
            OperationBatchTotal = executableBatch.TotalBatches,
            CurrentOperationBatch = executableBatch.Operations.Select(operation => operation.Description).ToArray(),
            PendingOperationCount = Math.Max(0, planResult.Plan.Operations.Count - executableBatch.Operations.Count),
            CanonicalEnvelope = intent.CanonicalEnvelope
        };
    }


    /// <summary>
    /// Scope for requests not tied to the repository: no files, confidence 1.0, no plan or
    /// clarification needed, and "none" as the source on both the envelope and the result.
    /// </summary>
    private static CanonicalScopeResolutionResult CreateNonRepoScopeResolution(CanonicalRequestEnvelope envelope, TaskType resolvedTaskType)
    {
        var scopeDecision = new AgentScopeDecision
        {
            Files = Array.Empty<string>(),
            Confidence = 1.0,
            IsBroadRequest = false,
            RequiresPlan = false,
            NeedsClarification = false,
            ClarificationMessage = null,
            FolderPath = null,
            ResolvedTaskType = resolvedTaskType
        };

        var resolvedEnvelope = CanonicalRequestEnvelopeAdapter.WithScopeDecision(
            envelope,
            scopeDecision,
            "none");

        return new CanonicalScopeResolutionResult(
            resolvedEnvelope,
            scopeDecision,
            "none",
            false);
    }
    private static bool ShouldUseDeterministicAstFallback(
        TaskType taskType,
        AgentIntent intent,
        AgentFailureDetails failure,
        int priorAttemptsForFailure,
        AgentRequest request)
    {
        return false;
    }

    /// <summary>
    /// Applies to Modify only: true for the listed patch, scope and model-output failure kinds, and
    /// false for any other task type, even with the same failure.
    /// </summary>
    private static bool IsKnownRecoverableModifyFailure(TaskType taskType, AgentFailureType failureType)
    {
        if (taskType != TaskType.Modify)
            return false;

        return failureType is AgentFailureType.NoOpPatch
            or AgentFailureType.PatchAnchorNotFound
            or AgentFailureType.ContextMismatch
            or AgentFailureType.InventedSymbolViolation
            or AgentFailureType.PatchValidationFailed
            or AgentFailureType.ScopeViolation
            or AgentFailureType.LlmInvalidJson
            or AgentFailureType.LlmReasoningOnlyResponse
            or AgentFailureType.LlmOutputTruncated;
    }

    private Task<ExecutionEnvelope?> TryApplyDeterministicModifyFallbackAsync(
        string taskId,
        AgentIntent intent,
        AgentRequest request,
        int attempt,
        ExecutionPolicyMode applyMode,
        CancellationToken cancellationToken)
        => Task.FromResult<ExecutionEnvelope?>(null);
    /// <summary>
    /// Builds a new summary instead of changing the input: the build is marked required and run,
    /// BuildPassed mirrors the overall Success, DiagnosticsCount is the error count, test and
    /// repair fields are copied over, and the baseline and classification fields come from the
    /// diff.
    /// </summary>
    private static ValidationSummary ApplyDiagnosticDiff(ValidationSummary validation, DiagnosticDiffSummary diff) =>
        new ValidationSummary
        {
            BuildRequired = true,
            BuildRan = true,
            BuildPassed = validation.Success,
            TestRequired = validation.TestRequired,
            TestRan = validation.TestRan,
            TestPassed = validation.TestPassed,
            DiagnosticsCount = validation.Errors.Count,
            Success = validation.Success,
            Errors = validation.Errors,
            Commands = validation.Commands,
            RecommendedFiles = validation.RecommendedFiles,
            SuggestedFixes = validation.SuggestedFixes,
            RepairPasses = validation.RepairPasses,
            MaxRepairPasses = validation.MaxRepairPasses,
            BaselineBuildPassed = diff.BaselineBuildPassed,
            BaselineDiagnosticsCount = diff.BaselineDiagnosticsCount,
            NewDiagnosticsCount = diff.NewDiagnosticsCount,
            PreExistingDiagnosticsCount = diff.PreExistingDiagnosticsCount,
            DiagnosticsInChangedFilesCount = diff.DiagnosticsInChangedFilesCount,
            DiagnosticDiffClassification = diff.Classification
        };

    /// <summary>
    /// Compares post-change errors with baseline errors by the key from BuildDiagnosticKey; a
    /// missing baseline or post-change summary is treated as having no errors.
    /// </summary>
    private static DiagnosticDiffSummary BuildDiagnosticDiffSummary(
        ValidationSummary? baseline,
        ValidationSummary? postChange,
        IReadOnlyList<string> changedFiles)
    {
        // Changed paths are normalised and held case-insensitively, so a diagnostic's file can be
        // matched against them after the same normalisation.
        var changedFileSet = changedFiles
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var baselineErrors = baseline?.Errors ?? Array.Empty<ValidationDiagnosticError>();
        var postErrors = postChange?.Errors ?? Array.Empty<ValidationDiagnosticError>();
        var baselineSet = baselineErrors
            .Select(diagnostic => BuildDiagnosticKey(diagnostic))
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var postSet = postErrors
            .Select(diagnostic => BuildDiagnosticKey(diagnostic))
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A post-change error is new when its key is absent from the baseline and pre-existing
        // otherwise; duplicates in the post-change list are each counted.
        var newDiagnostics = postErrors
            .Where(diagnostic => !baselineSet.Contains(BuildDiagnosticKey(diagnostic)))
            .ToArray();
        var preExisting = postErrors
            .Where(diagnostic => baselineSet.Contains(BuildDiagnosticKey(diagnostic)))
            .ToArray();

        // Counts every post-change error, whether new or pre-existing, whose normalised file is
        // one of the changed files.
        var inChanged = postErrors.Count(diagnostic =>
        {
            var normalized = NormalizePath(diagnostic.File);
            return !string.IsNullOrWhiteSpace(normalized) && changedFileSet.Contains(normalized);
        });

        // Branch order decides the label. Baseline {A,B} and post {A} with A outside the changed
        // files gives DiagnosticsOnlyOutsideChangedFiles, even though the count dropped. The same
        // case with A inside a changed file gives ExistingDiagnosticsReduced. Baseline {A} and
        // post {A} in a changed file gives ExistingDiagnosticsUnchanged, and any new key gives
        // NewDiagnosticsIntroduced.
        string classification;
        if (postErrors.Count == 0)
        {
            classification = "NoDiagnostics";
        }
        else if (newDiagnostics.Length == 0 && inChanged == 0)
        {
            classification = "DiagnosticsOnlyOutsideChangedFiles";
        }
        else if (newDiagnostics.Length == 0 && baselineSet.SetEquals(postSet))
        {
            classification = "ExistingDiagnosticsUnchanged";
        }
        else if (newDiagnostics.Length == 0 && postSet.Count < baselineSet.Count)
        {
            classification = "ExistingDiagnosticsReduced";
        }
        else if (newDiagnostics.Length > 0)
        {
            classification = "NewDiagnosticsIntroduced";
        }
        else if (inChanged > 0)
        {
            classification = "DiagnosticsInsideChangedFiles";
        }
        else
        {
            classification = "ExistingDiagnosticsUnchanged";
        }

        // The baseline count is the raw number of baseline errors, duplicates included, and
        // BaselineBuildPassed is null when there is no baseline.
        return new DiagnosticDiffSummary(
            classification,
            baseline?.Success,
            baselineErrors.Count,
            newDiagnostics.Length,
            preExisting.Length,
            inChanged);
    }

    private static string BuildDiagnosticKey(ValidationDiagnosticError diagnostic)
    {
        var file = NormalizePath(diagnostic.File);
        var code = diagnostic.Code?.Trim() ?? string.Empty;
        var text = diagnostic.Message?.Trim() ?? string.Empty;
        return $"{file}|{Math.Max(1, diagnostic.Line)}|{Math.Max(1, diagnostic.Column)}|{code}|{text}";
    }

    /// <summary>
    /// This is a substring test on lowercased text, so words that merely contain a keyword, such as
    /// "authorize" or "undeleted", also mark the task as high risk.
    /// </summary>
    private static bool IsHighRiskTask(string objective)
    {
        if (string.IsNullOrWhiteSpace(objective))
            return false;

        var normalized = objective.ToLowerInvariant();
        return normalized.Contains("refactor", StringComparison.Ordinal)
            || normalized.Contains("delete", StringComparison.Ordinal)
            || normalized.Contains("rename", StringComparison.Ordinal)
            || normalized.Contains("migration", StringComparison.Ordinal)
            || normalized.Contains("auth", StringComparison.Ordinal)
            || normalized.Contains("security", StringComparison.Ordinal);
    }

    /// <summary>
    /// The id is repeatable: the same task, path and content always give the same SHA-256 digest.
    /// Only its first 12 upper-case hex characters follow the "fallback:" prefix.
    /// </summary>
    private static string BuildFallbackPatchId(string taskId, string targetPath, string updatedContent)
    {
        var payload = $"{taskId}|{targetPath}|{updatedContent}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        var hash = Convert.ToHexString(bytes);
        return "fallback:" + hash[..12];
    }

    /// <summary>
    /// Subset of <paramref name="current"/>'s target files that a
    /// <paramref name="replacement"/> diff would NOT cover, i.e. files that would go
    /// missing if one payload were swapped for the other. Compared case-insensitively.
    /// Empty when the replacement covers every file the current payload touches, or when
    /// the current one touches none.
    /// </summary>
    internal static IReadOnlyList<string> FilesLostByReplacingDiff(string current, string replacement)
    {
        var currentFiles = PendingApprovalPatchReconstructor.ExtractTargetPaths(current);
        if (currentFiles.Count == 0)
            return Array.Empty<string>();

        var replacementPaths = PendingApprovalPatchReconstructor.ExtractTargetPaths(replacement)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The current payload's order and any duplicate paths are kept in the result.
        return currentFiles.Where(path => !replacementPaths.Contains(path)).ToArray();
    }

    /// <summary>
    /// Builds the <see cref="AgentRunOutcome"/> for an execution that did NOT land its
    /// changes on disk, describing each intended edit as an unapplied change.
    /// Returns null when the attempt is not a modify result with edits, when there is no
    /// workspace root, or when no unapplied change could be built from the edits.
    /// </summary>
    internal static AgentRunOutcome? UnappliedOutcome(
        AgentRequest request,
        IAgentExecutionResult attempt,
        string? targetPath,
        string? reason)
    {
        // Only a ModifyResult with at least one edit can produce an outcome.
        if (attempt is not ModifyResult modifyAttempt || modifyAttempt.Edits is not { Count: > 0 } edits)
            return null;

        var workspaceRoot = request.Context?.WorkspaceRoot;
        if (string.IsNullOrEmpty(workspaceRoot))
            return null;

        // An edit without its own target path falls back to the targetPath argument, and then to
        // an empty string.
        var changes = UnappliedChanges.FromEdits(
            workspaceRoot,
            edits.Select(edit => (edit.TargetPath ?? targetPath ?? string.Empty, edit.Search, edit.Replace)));
        if (changes.Count == 0)
            return null;

        // A blank reason becomes null and any other reason is trimmed; listed files are
        // de-duplicated ignoring case.
        return new AgentRunOutcome
        {
            Applied = false,
            NotAppliedDetail = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
            Files = changes.Select(change => change.File).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            UnappliedChanges = changes
        };
    }

    /// <summary>
    /// Reports which files the modify flow changed, then mentions pre-existing build
    /// errors as a separate fact. <paramref name="changedFiles"/> empty means nothing
    /// was written and the "I didn't make an edit" wording is used.
    /// <paramref name="preExisting"/>, when positive, adds an offer to fix those errors too.
    /// </summary>
    internal static string BuildExistingBuildErrorsMessage(IReadOnlyList<string> changedFiles, int preExisting)
    {
        if (changedFiles.Count == 0)
        {
            return preExisting <= 0
                ? "I didn't make an edit for this request."
                : $"I didn't make an edit for this request. The project already has {preExisting} pre-existing build error(s), unrelated to it — I can fix those first if you'd like.";
        }

        // At most five files are named; for example, 8 changed files list five names followed by "
        // and 3 more". The singular "file" is used only when exactly one file changed.
        var shown = changedFiles.Take(5).ToArray();
        var fileList = string.Join(", ", shown);
        var more = changedFiles.Count > shown.Length ? $" and {changedFiles.Count - shown.Length} more" : string.Empty;
        var appliedClause = $"Applied your change to {changedFiles.Count} file{(changedFiles.Count == 1 ? string.Empty : "s")} ({fileList}{more}) — those files compile cleanly.";

        if (preExisting <= 0)
            return appliedClause;

        // The closing offer uses "it" for a single pre-existing error and "them" otherwise,
        // matching the singular or plural "error".
        return appliedClause + $" The build still has {preExisting} pre-existing error{(preExisting == 1 ? string.Empty : "s")} elsewhere, unrelated to this change — want me to fix {(preExisting == 1 ? "it" : "them")} next?";
    }

    /// <summary>
    /// Decides whether a modify request that changed at least one file should be followed
    /// by an explicit completion summary, based on the response type.
    /// </summary>
    internal static bool ShouldSummariseModifyCompletion(TaskType taskType, string? responseType, int changedFileCount)
    {
        if (taskType != TaskType.Modify || changedFileCount <= 0)
            return false;

        // The response type is compared ignoring case against "modify", "plan_execution" and
        // "plan_execution_partial"; null or any other value returns false.
        return responseType switch
        {
            null => false,
            var rt when string.Equals(rt, "modify", StringComparison.OrdinalIgnoreCase) => true,
            var rt when string.Equals(rt, "plan_execution", StringComparison.OrdinalIgnoreCase) => true,
            var rt when string.Equals(rt, "plan_execution_partial", StringComparison.OrdinalIgnoreCase) => true,
            _ => false
        };
    }
}
