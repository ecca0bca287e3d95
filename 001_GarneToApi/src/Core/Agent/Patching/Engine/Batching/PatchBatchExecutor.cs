/*
 * Splits a change plan into per-file batches through the batcher, then gives each batch the
 * current in-memory text of its file. That text is kept in two maps: the text first read for each
 * path, and the latest successful output. RunBatchAsync turns one batch into new text, either
 * through the model executor or through the engine's plan-then-preview pair, and can check the
 * result against the batch's own operations. After the loop, every file whose text changed becomes
 * a file result with hashes and a diff. The batch results, operation lists and combined coverage
 * are then folded into one result with a status string.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Patching.Planning;
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Patching.Engine.Batching;

/// <summary>
/// Runs a change plan batch by batch against in-memory copies of its files: each batch starts
/// from what the batches before it produced, and nothing is written. Model-authored batches go to
/// the operation-batch executor, the rest to the patch engine. The run stops at the first failed
/// batch; with AllowPartialPreview the finished batches are still previewed.
/// </summary>
public sealed class PatchBatchExecutor : IPatchBatchExecutor
{
    private readonly IPatchApplicationEngine _engine;
    private readonly IChangePlanner? _changePlanner;
    private readonly IPatchCoverageValidator _coverageValidator;
    private readonly IOperationBatchLlmExecutor? _llmExecutor;
    private readonly PatchBatchExecutionOptions _options;
    private readonly IChangePlanBatcher _batcher;
    /// <summary>
    /// Hashes are always computed with this locally created service, never an injected one.
    /// </summary>
    private readonly IContentHashService _hash = new ContentHashService();

    public PatchBatchExecutor(
        IPatchApplicationEngine patchApplicationEngine,
        IChangePlanner? changePlanner = null,
        IPatchCoverageValidator? patchCoverageValidator = null,
        IOperationBatchLlmExecutor? operationBatchLlmExecutor = null,
        PatchBatchExecutionOptions? options = null,
        IChangePlanBatcher? batcher = null)
    {
        _engine = patchApplicationEngine;
        _changePlanner = changePlanner;
        _coverageValidator = patchCoverageValidator ?? new PatchCoverageValidator();
        // A missing executor becomes the null instance, so this field is never null and batches
        // marked RequiresLlm always take the executor path.
        _llmExecutor = operationBatchLlmExecutor ?? NullOperationBatchLlmExecutor.Instance;
        _options = options ?? new PatchBatchExecutionOptions();
        _batcher = batcher ?? new ChangePlanBatcher();
    }

    public async Task<PatchBatchExecutionResult> ExecuteAsync(
        PatchIntent baseIntent,
        ChangePlan changePlan,
        CancellationToken cancellationToken,
        Func<AgentStreamEvent, Task>? onStream = null)
    {
        // At least one batch runs even when MaxBatches is zero or negative; batches past the cap
        // are never run, and their operations end up pending.
        var batches = _batcher.CreateBatches(changePlan, _options).Take(Math.Max(1, _options.MaxBatches)).ToArray();
        // Path keys compare case-insensitively, so src/A.cs and SRC/a.cs share one entry;
        // originals holds each file's text as first read and is not updated afterwards.
        var originals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var working = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var results = new List<PatchBatchResult>();
        var completed = new List<ChangePlanOperation>();
        PatchBatchResult? failed = null;

        foreach (var batch in batches)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A second batch on the same file starts from the first batch's output, not from the
            // source.
            if (!working.TryGetValue(batch.TargetPath, out var input))
            {
                input = ReadSource(baseIntent, batch.TargetPath);
                originals[batch.TargetPath] = input;
            }

            if (onStream is not null)
            {
                await onStream(new AgentStreamEvent
                {
                    Type = "status",
                    EventName = "patch_batch_started",
                    Message = $"Batch {batch.BatchIndex} of {batch.TotalBatches}: {batch.TargetPath}",
                    Files = new[] { batch.TargetPath }
                }).ConfigureAwait(false);
            }

            // Lists the operations still to come after this batch; Except also collapses
            // duplicates, so each operation appears once.
            var pending = changePlan.Operations.Except(completed).Except(batch.Operations).ToArray();
            var result = await RunBatchAsync(baseIntent, changePlan, batch, input, originals[batch.TargetPath], completed, pending, cancellationToken).ConfigureAwait(false);
            results.Add(result);
            // The first failure ends the loop: later batches never run, and their operations stay
            // in the pending list.
            if (!result.Success)
            {
                failed = result;
                break;
            }

            // Only successful output is stored, so a failed batch leaves its file at whatever
            // earlier batches made of it.
            working[batch.TargetPath] = result.OutputContent;
            completed.AddRange(batch.Operations);
        }

        // Files whose final text equals the original under ordinal comparison are dropped. A run
        // in which every batch succeeded without a change therefore yields no files, a false
        // Success and PatchPreviewFailed.
        var files = working
            .Where(file => !string.Equals(file.Value, originals[file.Key], StringComparison.Ordinal))
            .Select(file => new PatchFileResult
            {
                TargetPath = file.Key,
                OriginalContent = originals[file.Key],
                OriginalHash = _hash.Compute(originals[file.Key]),
                ProposedContent = file.Value,
                ProposedHash = _hash.Compute(file.Value),
                UnifiedDiff = PatchApplicationEngine.BuildUnifiedDiff(file.Key, originals[file.Key], file.Value)
            })
            .ToArray();
        // The intent's own target is the primary file when it changed; otherwise the first changed
        // file is used, and with no files the primary fields fall back to the intent's path and
        // empty strings.
        var primary = files.FirstOrDefault(file => string.Equals(file.TargetPath, baseIntent.TargetPath, StringComparison.OrdinalIgnoreCase))
            ?? files.FirstOrDefault();
        var combinedDiff = string.Join("\n", files.Select(file => file.UnifiedDiff));
        var pendingOperations = changePlan.Operations.Except(completed).ToArray();
        // A partial preview needs a failed batch, at least one changed file and
        // AllowPartialPreview.
        var partial = failed is not null && files.Length > 0 && _options.AllowPartialPreview;
        var coverage = CombinedCoverage(results, pendingOperations.Length == 0);
        // With no changed files, the status is PatchCoverageFailed only when the failing batch
        // failed coverage, and PatchPreviewFailed otherwise. With files, it is ApprovalRequired
        // when nothing failed, PartialApprovalRequired when a partial preview is allowed, and
        // PatchCoverageFailed for any other failure, whatever its type.
        var status = files.Length == 0
            ? failed?.FailureType == AgentFailureType.PatchCoverageFailed ? "PatchCoverageFailed" : "PatchPreviewFailed"
            : failed is null ? "ApprovalRequired" : partial ? "PartialApprovalRequired" : "PatchCoverageFailed";

        // The message counts the failed batch against all batches selected; on a partial preview
        // it also reports how many operations are ready and how many remain, such as 3 and 2.
        return new PatchBatchExecutionResult
        {
            Success = failed is null && files.Length > 0,
            Partial = partial,
            FailureType = failed?.FailureType ?? (files.Length == 0 ? AgentFailureType.PatchPreviewFailed : null),
            TargetPath = primary?.TargetPath ?? baseIntent.TargetPath,
            OriginalContent = primary?.OriginalContent ?? string.Empty,
            FinalProposedContent = primary?.ProposedContent ?? string.Empty,
            OriginalHash = primary?.OriginalHash ?? string.Empty,
            FinalProposedHash = primary?.ProposedHash ?? string.Empty,
            UnifiedDiff = combinedDiff,
            DiffStats = CountDiff(combinedDiff),
            BatchResults = results,
            CompletedOperations = completed,
            PendingOperations = pendingOperations,
            FinalCoverageReport = coverage,
            ResponseStatus = status,
            UserVisibleMessage = failed is null
                ? $"Prepared {results.Count} batch(es) across {files.Length} file(s) for approval."
                : $"Batch {failed.BatchIndex} of {batches.Length} failed: {failed.FailureMessage}"
                  + (partial ? $" {completed.Count} operation(s) are ready for approval; {pendingOperations.Length} remain." : string.Empty),
            FileResults = files
        };
    }

    /// <summary>
    /// Runs one batch on input, the file's working text; original is the text first read and is
    /// used only for OriginalHash.
    /// </summary>
    private async Task<PatchBatchResult> RunBatchAsync(
        PatchIntent baseIntent,
        ChangePlan plan,
        PatchBatch batch,
        string input,
        string original,
        IReadOnlyList<ChangePlanOperation> completed,
        IReadOnlyList<ChangePlanOperation> pending,
        CancellationToken cancellationToken)
    {
        // A null output marks the batch as failed; each path below sets it, along with the failure
        // details it reports.
        string? output = null;
        AgentFailureType? failureType = null;
        string? failureMessage = null;
        PatchStrategy? strategy = null;
        IReadOnlyList<PatchStrategyAttempt> attempts = Array.Empty<PatchStrategyAttempt>();
        IReadOnlyList<LegacyModifyEdit>? parsedEdits = null;

        if (batch.RequiresLlm && _llmExecutor is not null)
        {
            var llm = await _llmExecutor.ExecuteAsync(new OperationBatchLlmExecutionRequest
            {
                WorkspaceRoot = baseIntent.WorkspaceRoot,
                TargetPath = batch.TargetPath,
                Language = baseIntent.Language,
                Objective = baseIntent.Objective,
                OriginalUserRequest = baseIntent.OriginalUserRequest,
                UserConstraints = baseIntent.UserConstraints,
                SessionId = baseIntent.SessionId,
                TaskId = baseIntent.TaskId,
                BatchIndex = batch.BatchIndex,
                TotalBatches = batch.TotalBatches,
                CurrentBatchOperations = batch.Operations,
                CompletedOperations = completed,
                PendingOperations = pending,
                WorkingContent = input,
                WorkingContentHash = _hash.Compute(input),
                BaseRelevantSections = baseIntent.RelevantSections,
                ActiveFile = batch.TargetPath,
                WholeFileRewriteAuthorized = baseIntent.WholeFileRewriteAuthorized,
                SelectedText = baseIntent.SelectedText,
                SelectionStartLine = baseIntent.SelectionStartLine,
                SelectionEndLine = baseIntent.SelectionEndLine,
                EstablishedCause = baseIntent.EstablishedCause
            }, cancellationToken).ConfigureAwait(false);
            // A satisfied answer with no content keeps the input as a no-change success; a
            // successful answer with null content and no satisfied flag still leaves output null,
            // so the batch fails.
            output = llm.Success ? (llm.AlreadySatisfied && string.IsNullOrEmpty(llm.UpdatedContent) ? input : llm.UpdatedContent) : null;
            failureType = llm.FailureType;
            failureMessage = llm.FailureMessage;
            // Edits the model call only parsed are not applied yet: the patch engine places them on
            // the working copy below.
            parsedEdits = llm.Success && llm.ValidationSource == "parseOnly" && llm.AppliedEdits.Count > 0
                ? llm.AppliedEdits.Select(edit => new LegacyModifyEdit { TargetPath = edit.TargetPath ?? batch.TargetPath, Search = edit.Search ?? string.Empty, Replace = edit.Replace ?? string.Empty }).ToArray()
                : null;
        }

        // The engine runs when the model only parsed edits or when the batch needs no model;
        // output is cleared so that only the engine's placement counts.
        if (parsedEdits is not null || !(batch.RequiresLlm && _llmExecutor is not null))
        {
            output = null;
            // The record copy gives the engine this batch's working text and its hash through the
            // source overrides, and parsed edits replace the intent's own legacy edits.
            var intent = baseIntent with
            {
                LegacyEdits = parsedEdits ?? baseIntent.LegacyEdits,
                TargetPath = batch.TargetPath,
                ActiveFile = batch.TargetPath,
                OperationBatch = batch.Operations,
                CurrentOperation = batch.Operations.FirstOrDefault(),
                CompletedPriorOperations = completed,
                SourceContentOverride = input,
                SourceContentHashOverride = _hash.Compute(input),
                BatchIndex = batch.BatchIndex,
                TotalBatches = batch.TotalBatches
            };
            // Preview runs only after a successful plan that carries a plan object; a failed plan
            // reports its own failure and leaves the strategy unset.
            var planned = await _engine.PlanAsync(intent, cancellationToken).ConfigureAwait(false);
            attempts = planned.Attempts;
            if (planned.Success && planned.Plan is not null)
            {
                var preview = await _engine.PreviewAsync(planned.Plan, cancellationToken).ConfigureAwait(false);
                strategy = preview.Strategy;
                output = preview.Success ? preview.ProposedContent : null;
                failureType = preview.FailureType;
                failureMessage = preview.FailureMessage;
            }
            else
            {
                failureType = planned.FailureType;
                failureMessage = planned.FailureMessage;
            }
        }

        PatchCoverageReport? coverage = null;
        // Coverage is checked only for a batch that produced text, and only when
        // RequireCoveragePerBatch is set.
        if (output is not null && _options.RequireCoveragePerBatch)
        {
            // A one-batch plan and a synthetic successful preview from input to output let the
            // validator judge this batch's diff against just its own operations and symbols, with
            // blank symbol names skipped.
            coverage = _coverageValidator.Validate(
                new ChangePlan
                {
                    Objective = plan.Objective,
                    OriginalUserRequest = plan.OriginalUserRequest,
                    UserConstraints = plan.UserConstraints,
                    TargetPath = batch.TargetPath,
                    Language = plan.Language,
                    Operations = batch.Operations,
                    ExpectedFiles = new[] { batch.TargetPath },
                    ExpectedSymbols = batch.Operations.Select(operation => operation.TargetSymbol).Where(symbol => !string.IsNullOrWhiteSpace(symbol)).ToArray(),
                    AllowedStrategies = plan.AllowedStrategies,
                    CoverageRequirement = plan.CoverageRequirement
                },
                new PatchPreviewResult
                {
                    Success = true,
                    TargetPath = batch.TargetPath,
                    OriginalContent = input,
                    OriginalHash = _hash.Compute(input),
                    ProposedContent = output,
                    ProposedHash = _hash.Compute(output),
                    UnifiedDiff = PatchApplicationEngine.BuildUnifiedDiff(batch.TargetPath, input, output)
                }).Report;
            // Without StopOnUnsafeBatch, an unsafe report keeps the output and is only carried on
            // the result, where CombinedCoverage later returns it as the run's coverage.
            if (coverage.IsUnsafe && _options.StopOnUnsafeBatch)
            {
                failureType = AgentFailureType.PatchCoverageFailed;
                failureMessage = $"The batch's change did not match its operations ({coverage.Status}).";
                output = null;
            }
        }

        // On failure, OutputContent falls back to the input so both hashes stay defined, and the
        // batch's operations are put back in front of the pending ones.
        return new PatchBatchResult
        {
            TargetPath = batch.TargetPath,
            BatchIndex = batch.BatchIndex,
            BatchOperations = batch.Operations,
            OriginalHash = _hash.Compute(original),
            InputContent = input,
            InputContentHash = _hash.Compute(input),
            OutputContent = output ?? input,
            OutputContentHash = _hash.Compute(output ?? input),
            Success = output is not null,
            CompletedOperations = output is not null ? batch.Operations : Array.Empty<ChangePlanOperation>(),
            PendingOperations = output is not null ? pending : batch.Operations.Concat(pending).ToArray(),
            Strategy = strategy,
            StrategyAttempts = attempts,
            CoverageReport = coverage,
            FailureType = output is null ? failureType ?? AgentFailureType.PatchPreviewFailed : null,
            FailureMessage = output is null ? failureMessage ?? "The batch produced no change." : null
        };
    }

    private static string ReadSource(PatchIntent intent, string targetPath)
    {
        // The override applies only to the intent's own target path, matched case-insensitively;
        // other files are read from the workspace.
        if (intent.SourceContentOverride is not null && string.Equals(targetPath, intent.TargetPath, StringComparison.OrdinalIgnoreCase))
        {
            return intent.SourceContentOverride;
        }

        // Forward slashes become the platform separator. A missing file reads as empty text, so
        // its original is empty too and any output counts as a change.
        var path = Path.Combine(intent.WorkspaceRoot, targetPath.Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
    }

    private static PatchCoverageReport CombinedCoverage(IReadOnlyList<PatchBatchResult> results, bool allOperationsDone)
    {
        // Batches that skipped the coverage check carry no report and are left out.
        var reports = results.Select(result => result.CoverageReport).OfType<PatchCoverageReport>().ToArray();
        // The first unsafe batch report becomes the whole run's report, unchanged.
        var unsafeReport = reports.FirstOrDefault(report => report.IsUnsafe);
        if (unsafeReport is not null)
        {
            return unsafeReport;
        }

        // Complete needs no pending operations and success for every batch that ran; short of
        // that, any success gives PartialPatchPreview, and none gives PatchCoverageFailed.
        var complete = allOperationsDone && results.All(result => result.Success);
        // With no batch reports, the score is 1 when complete and 0 otherwise; with reports, it is
        // their mean, so 1.0 and 0.5 give 0.75.
        return new PatchCoverageReport
        {
            Status = complete ? PatchCoverageStatus.Complete : results.Any(result => result.Success) ? PatchCoverageStatus.PartialPatchPreview : PatchCoverageStatus.PatchCoverageFailed,
            IsComplete = complete,
            IsPartial = !complete && results.Any(result => result.Success),
            CoverageScore = reports.Length == 0 ? (complete ? 1 : 0) : reports.Average(report => report.CoverageScore),
            OperationResults = reports.SelectMany(report => report.OperationResults).ToArray(),
            ExpectedFiles = reports.SelectMany(report => report.ExpectedFiles).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            ActualChangedFiles = reports.SelectMany(report => report.ActualChangedFiles).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            ExpectedSymbols = reports.SelectMany(report => report.ExpectedSymbols).Distinct(StringComparer.Ordinal).ToArray()
        };
    }

    private static DiffStats CountDiff(string diff)
    {
        // Counts hunks and changed lines while skipping the +++ and --- file headers: the lines
        // +++ b/x, @@, +a and -b give one added, one removed and one hunk.
        var lines = diff.Split('\n');
        return new DiffStats
        {
            Added = lines.Count(line => line.StartsWith('+') && !line.StartsWith("+++", StringComparison.Ordinal)),
            Removed = lines.Count(line => line.StartsWith('-') && !line.StartsWith("---", StringComparison.Ordinal)),
            Hunks = lines.Count(line => line.StartsWith("@@", StringComparison.Ordinal))
        };
    }
}
