/*
 * Turns an agent's search/replace modify result into a previewed patch without writing any file.
 * It checks that there are edits, a workspace root and no dependency or build-output targets, then
 * builds a PatchIntent and asks the change planner for a ChangePlan. If the plan removes a symbol,
 * the declaration is located on disk and replaces the legacy edits with a single deletion edit.
 * Plans that touch several files or exceed the per-batch operation limit go to the batch executor,
 * whose output is mapped onto plan, preview and coverage objects. All other plans go through the
 * application engine's PlanAsync, then PreviewAsync, then coverage validation.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Patching.Engine.Batching;
using GarneTo.Api.Core.Agent.Patching.Planning;

namespace GarneTo.Api.Core.Agent.Patching.Engine;

/// <summary>
/// Each optional collaborator is created here when null. When the batch executor is built here, it
/// gets the same application engine, coverage validator and options instance, so
/// RequiresBatchExecution and the executor read the same limits.
/// </summary>
public sealed class ModifyPatchEngineBridge : IModifyPatchEngineBridge
{
    private readonly IPatchApplicationEngine _patchApplicationEngine;
    private readonly IChangePlanner _changePlanner;
    private readonly IPatchCoverageValidator _patchCoverageValidator;
    private readonly IPatchBatchExecutor _patchBatchExecutor;
    private readonly PatchBatchExecutionOptions _batchOptions;
    /// <summary>
    /// Reads a file by full path and returns null when it is unavailable; a caller can supply its
    /// own reader instead of the disk.
    /// </summary>
    private readonly Func<string, string?> _readFile;
    /// <summary>
    /// Used to turn CRLF into LF so declaration line numbers map onto one split of the file.
    /// </summary>
    private const string LineFeed = "\n";
    private const string CarriageReturnLineFeed = "\r\n";

    public ModifyPatchEngineBridge(
        IPatchApplicationEngine patchApplicationEngine,
        IChangePlanner? changePlanner = null,
        IPatchCoverageValidator? patchCoverageValidator = null,
        IPatchBatchExecutor? patchBatchExecutor = null,
        PatchBatchExecutionOptions? batchOptions = null,
        IOperationBatchLlmExecutor? operationBatchLlmExecutor = null,
        Func<string, string?>? readFile = null)
    {
        _patchApplicationEngine = patchApplicationEngine;
        // The default reader returns null for a missing file, and TryResolveRemovalEdit skips that
        // candidate.
        _readFile = readFile ?? (path => File.Exists(path) ? File.ReadAllText(path) : null);
        _changePlanner = changePlanner ?? new ChangePlanner();
        _patchCoverageValidator = patchCoverageValidator ?? new PatchCoverageValidator();
        _batchOptions = batchOptions ?? new PatchBatchExecutionOptions();
        _patchBatchExecutor = patchBatchExecutor ?? new PatchBatchExecutor(
            _patchApplicationEngine,
            changePlanner: null,
            patchCoverageValidator: _patchCoverageValidator,
            operationBatchLlmExecutor: operationBatchLlmExecutor,
            options: _batchOptions);
    }

    /// <summary>
    /// Validation and planning problems come back as Failed results rather than exceptions. A
    /// success carries the patch plan result, the preview, the change plan, the coverage validation
    /// and, only on the batch path, the batch result.
    /// </summary>
    public async Task<ModifyPatchEngineBridgeResult> PlanAndPreviewAsync(
        AgentRequest request,
        AgentIntent intent,
        ModifyResult modifyResult,
        CancellationToken cancellationToken)
    {
        if (modifyResult.Edits is null || modifyResult.Edits.Count == 0)
        {
            return ModifyPatchEngineBridgeResult.Failed(
                AgentFailureType.PatchPreviewFailed,
                "Modify result contains no edits.");
        }

        // A null root becomes empty so the whitespace check below rejects it.
        var workspaceRoot = request.Context.WorkspaceRoot ?? string.Empty;
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return ModifyPatchEngineBridgeResult.Failed(
                AgentFailureType.PatchPreviewFailed,
                "Workspace root is required for patch planning.");
        }

        // Prefers the first edit that has both a target and search text, and otherwise takes the
        // first edit with only a target. For example, with [A(no search), B(search)] the choice is
        // B, not A.
        var primaryEdit = modifyResult.Edits.FirstOrDefault(edit =>
            !string.IsNullOrWhiteSpace(edit.TargetPath) &&
            !string.IsNullOrWhiteSpace(edit.Search))
            ?? modifyResult.Edits.FirstOrDefault(edit =>
                !string.IsNullOrWhiteSpace(edit.TargetPath));

        if (primaryEdit is null || string.IsNullOrWhiteSpace(primaryEdit.TargetPath))
        {
            return ModifyPatchEngineBridgeResult.Failed(
                AgentFailureType.PatchPreviewFailed,
                "Modify result lacks a valid target edit block.");
        }

        // Never edit files that are dependency or build output; block the request instead.
        var nonSourceEdit = modifyResult.Edits.FirstOrDefault(edit => FromScratchCreationSignals.IsNonSourcePath(edit.TargetPath));
        // Every edit is checked, not just the primary one, so any single non-source target blocks
        // the whole request.
        if (nonSourceEdit is not null)
        {
            return ModifyPatchEngineBridgeResult.Failed(
                AgentFailureType.ScopeViolation,
                $"'{nonSourceEdit.TargetPath}' is dependency or build output, not your source. I will not edit files there — tell me which of your own files should change.");
        }

        // Edits without a target are left out of LegacyEdits, and null Search or Replace becomes
        // empty. Language is set only for .cs files. Approval is required in auto and quick modes,
        // and TaskId reuses the session id.
        var patchIntent = new PatchIntent
        {
            WorkspaceRoot = workspaceRoot,
            RootCauseSites = intent.RootCauseSites ?? Array.Empty<string>(),
            EstablishedCause = intent.EstablishedCause,
            EstablishedTestPath = intent.EstablishedTestPath,
            TargetPath = primaryEdit.TargetPath!,
            Objective = ObjectiveSanitizer.Clean(intent.Objective ?? request.Input ?? "Modify file"),
            OriginalUserRequest = !string.IsNullOrWhiteSpace(intent.OriginalInput)
                ? intent.OriginalInput
                : request.OriginalInput ?? request.Input ?? intent.Objective ?? "Modify file",
            TaskType = TaskType.Modify,
            Language = Path.GetExtension(primaryEdit.TargetPath!).Equals(".cs", StringComparison.OrdinalIgnoreCase) ? "csharp" : null,
            ActiveFile = primaryEdit.TargetPath!,
            RelevantSections = intent.RelevantSections,
            LegacyEdits = modifyResult.Edits
                .Where(edit => !string.IsNullOrWhiteSpace(edit.TargetPath))
                .Select(edit => new LegacyModifyEdit
                {
                    TargetPath = edit.TargetPath!,
                    Search = edit.Search ?? string.Empty,
                    Replace = edit.Replace ?? string.Empty
                })
                .ToArray(),
            RequireApproval = request.ExecutionMode is ExecutionPolicyMode.auto or ExecutionPolicyMode.quick,
            SessionId = request.SessionId ?? string.Empty,
            TaskId = request.SessionId ?? string.Empty
        };

        var planResult = await _changePlanner
            .BuildPlanAsync(patchIntent, cancellationToken)
            .ConfigureAwait(false);

        if (planResult.RequiresClarification)
        {
            return ModifyPatchEngineBridgeResult.Failed(
                AgentFailureType.AmbiguousRequest,
                planResult.ClarificationMessage ?? "Change plan requires clarification.");
        }

        // Runs before the plan fields are copied, so the narrowed target and the single deletion
        // edit stay in place for planning and preview.
        var removalEdit = TryResolveRemovalEdit(planResult.Plan, patchIntent);
        if (removalEdit is not null)
        {
            patchIntent = patchIntent with
            {
                TargetPath = removalEdit.TargetPath,
                ActiveFile = removalEdit.TargetPath,
                LegacyEdits = new[] { removalEdit }
            };
        }

        // When the planner returned no plan, the intent keeps its own request and constraints, and
        // the operation and strategy lists become empty.
        patchIntent = patchIntent with
        {
            OriginalUserRequest = planResult.Plan?.OriginalUserRequest ?? patchIntent.OriginalUserRequest,
            UserConstraints = planResult.Plan?.UserConstraints ?? patchIntent.UserConstraints,
            ChangePlan = planResult.Plan,
            OperationBatch = planResult.Plan?.Operations ?? Array.Empty<ChangePlanOperation>(),
            CurrentOperation = planResult.Plan?.Operations.FirstOrDefault(),
            CoverageRequirement = planResult.Plan?.CoverageRequirement,
            AllowedStrategyList = planResult.Plan?.AllowedStrategies ?? Array.Empty<string>()
        };

        // Batch path: the executor does its own planning and previewing per operation, so the
        // application engine's PlanAsync and PreviewAsync are not called here.
        if (planResult.Plan is not null && RequiresBatchExecution(planResult.Plan, _batchOptions))
        {
            var batchResult = await _patchBatchExecutor
                .ExecuteAsync(patchIntent, planResult.Plan, cancellationToken)
                .ConfigureAwait(false);

            // Success means a diff was produced, and PatchValidated means the content changed
            // under ordinal comparison. The strategy is AstPatch if any operation's preferred
            // strategy contains "Ast" in any case. FileWritten stays false because this is only a
            // preview.
            var batchPreview = new PatchPreviewResult
            {
                Success = !string.IsNullOrWhiteSpace(batchResult.UnifiedDiff),
                PatchId = Guid.NewGuid().ToString("N"),
                TargetPath = batchResult.TargetPath,
                OriginalHash = batchResult.OriginalHash,
                ProposedHash = batchResult.FinalProposedHash,
                OriginalContent = batchResult.OriginalContent,
                ProposedContent = batchResult.FinalProposedContent,
                UnifiedDiff = batchResult.UnifiedDiff,
                Strategy = planResult.Plan!.Operations.Any(operation => operation.PreferredStrategy.Contains("Ast", StringComparison.OrdinalIgnoreCase))
                    ? PatchStrategy.AstPatch
                    : PatchStrategy.Upsert,
                FileWritten = false,
                PatchValidated = !string.Equals(batchResult.OriginalContent, batchResult.FinalProposedContent, StringComparison.Ordinal),
                FailureType = batchResult.ResponseStatus == "PatchCoverageFailed" ? AgentFailureType.PatchCoverageFailed : null,
                FailureMessage = batchResult.ResponseStatus == "PatchCoverageFailed" ? batchResult.UserVisibleMessage : null
            };

            var batchCoverageValidation = new PatchCoverageValidationResult
            {
                Status = batchResult.FinalCoverageReport.Status,
                Report = batchResult.FinalCoverageReport
            };

            // Plan stays null because the batch path produces no PatchPlan. Success is true only
            // for the two approval statuses, and the outer result is built with Succeeded whatever
            // the batch status.
            var batchPlanResult = new PatchPlanResult
            {
                Success = batchResult.ResponseStatus is "ApprovalRequired" or "PartialApprovalRequired",
                Plan = null,
                FailureType = batchResult.ResponseStatus == "PatchCoverageFailed" ? AgentFailureType.PatchCoverageFailed : null,
                FailureMessage = batchResult.ResponseStatus == "PatchCoverageFailed" ? batchResult.UserVisibleMessage : null
            };

            return ModifyPatchEngineBridgeResult.Succeeded(
                batchPlanResult,
                batchPreview,
                planResult.Plan,
                batchCoverageValidation,
                batchResult);
        }

        // Single-file path: planning must succeed and yield a plan before the preview is
        // requested.
        var patchPlanResult = await _patchApplicationEngine.PlanAsync(patchIntent, cancellationToken).ConfigureAwait(false);
        if (!patchPlanResult.Success || patchPlanResult.Plan is null)
        {
            return ModifyPatchEngineBridgeResult.Failed(
                patchPlanResult.FailureType ?? AgentFailureType.PatchPreviewFailed,
                patchPlanResult.FailureMessage ?? "Patch planning failed.");
        }

        var previewResult = await _patchApplicationEngine
            .PreviewAsync(patchPlanResult.Plan, cancellationToken)
            .ConfigureAwait(false);

        if (!previewResult.Success)
        {
            return ModifyPatchEngineBridgeResult.Failed(
                previewResult.FailureType ?? AgentFailureType.PatchPreviewFailed,
                previewResult.FailureMessage ?? "Patch preview failed.");
        }

        // Coverage is measured against the ChangePlan's requirement, so there is nothing to
        // validate when the planner returned none.
        var coverageValidation = planResult.Plan is null
            ? null
            : _patchCoverageValidator.Validate(planResult.Plan, previewResult);

        return ModifyPatchEngineBridgeResult.Succeeded(
            patchPlanResult,
            previewResult,
            planResult.Plan,
            coverageValidation,
            null);
    }

    /// <summary>
    /// Finds the first RemoveSymbol operation that names a symbol and searches for its declaration
    /// in the intent's target file and relevant section paths. It returns an edit whose search text
    /// is the declaration's lines and whose replacement is empty. It returns null when no such
    /// operation, readable file or declaration is found.
    /// </summary>
    private LegacyModifyEdit? TryResolveRemovalEdit(ChangePlan? plan, PatchIntent patchIntent)
    {
        var removalOperation = plan?.Operations.FirstOrDefault(operation =>
            operation.Type == ChangeOperationType.RemoveSymbol &&
            !string.IsNullOrWhiteSpace(operation.TargetSymbol));

        if (removalOperation is null || string.IsNullOrWhiteSpace(patchIntent.WorkspaceRoot))
        {
            return null;
        }

        var searchPaths = new List<string>();
        if (!string.IsNullOrWhiteSpace(patchIntent.TargetPath))
        {
            searchPaths.Add(patchIntent.TargetPath!);
        }

        foreach (var section in patchIntent.RelevantSections)
        {
            if (!string.IsNullOrWhiteSpace(section.Path))
            {
                searchPaths.Add(section.Path!);
            }
        }

        var candidateFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Duplicates differing only in case are read once, matching the case-insensitive
        // dictionary keys.
        foreach (var candidatePath in searchPaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!DeclarationResolver.SupportsFile(candidatePath))
            {
                continue;
            }

            // Forward slashes in relative paths become the platform separator before joining with
            // the root.
            var fullPath = Path.Combine(patchIntent.WorkspaceRoot, candidatePath.Replace('/', Path.DirectorySeparatorChar));
            if (!IsInsideWorkspace(patchIntent.WorkspaceRoot, fullPath))
            {
                continue;
            }

            var contents = _readFile(fullPath);
            if (!string.IsNullOrEmpty(contents))
            {
                // Keys stay as relative candidate paths, so the resolver's RelativePath must equal
                // one of them for the lookup below to succeed.
                candidateFiles[candidatePath] = contents;
            }
        }

        var declaration = DeclarationResolver.ResolveAcrossFiles(candidateFiles, removalOperation.TargetSymbol);
        if (declaration is null || !candidateFiles.TryGetValue(declaration.RelativePath, out var sourceContents))
        {
            return null;
        }

        var lines = NormalizeLines(sourceContents);
        // Stops if the file has fewer lines than the declaration's end line, so the slice below
        // stays in range.
        if (declaration.EndLine > lines.Length)
        {
            return null;
        }

        // StartLine is treated as 1-based and EndLine as inclusive: Start 10, End 14 gives the
        // slice [9..14], which holds indexes 9 to 13, five lines. The lines are joined with LF
        // even when the file used CRLF.
        return new LegacyModifyEdit
        {
            TargetPath = declaration.RelativePath,
            Search = string.Join(LineFeed, lines[(declaration.StartLine - 1)..declaration.EndLine]),
            Replace = string.Empty
        };
    }

    /// <summary>
    /// Builds the path from the fully resolved root to the target and rejects it if that path is
    /// rooted, as on another drive, or is "..", or starts with ".." plus either separator. For
    /// example, root /w and target /w/../etc/x give "../etc/x", which is rejected, while a name
    /// like "..cfg" passes.
    /// </summary>
    private static bool IsInsideWorkspace(string workspaceRoot, string fullPath)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(workspaceRoot), Path.GetFullPath(fullPath));
        return !Path.IsPathRooted(relative)
            && relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only CRLF pairs are converted, and a trailing newline yields an empty last element, so
    /// "a\r\nb\r\n" becomes ["a","b",""].
    /// </summary>
    private static string[] NormalizeLines(string source)
    {
        return source.Replace(CarriageReturnLineFeed, LineFeed, StringComparison.Ordinal).Split('\n');
    }

    /// <summary>
    /// True when the operation count exceeds MaxOperationsPerBatch or more than one distinct
    /// non-blank target path appears, compared case-insensitively. For example, with a maximum of
    /// 5, three operations on "A.cs" and "a.cs" count as one target and return false.
    /// </summary>
    internal static bool RequiresBatchExecution(ChangePlan plan, PatchBatchExecutionOptions options)
    {
        if (plan.Operations.Count > options.MaxOperationsPerBatch)
        {
            return true;
        }

        var distinctTargets = plan.Operations
            .Select(operation => operation.TargetPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

        return distinctTargets > 1;
    }
}
