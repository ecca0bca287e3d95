/*
 * Runs one patch batch through the model and decides which returned edits can be placed in the
 * file. ExecuteAsync makes at most two attempts. Each attempt picks a line window with
 * ResolveBatchContextWindow, builds an intent and prompt, and calls the executor in parse-only
 * mode. It then returns already-satisfied, retries with a targeted instruction, or filters the
 * edits through FilterApplicableEdits and returns them with a count of missing operations. Window
 * selection tries the whole file, end-of-file and line-number hints, exact anchors, symbols, and
 * keyword and member scoring. It falls back to the selection or the top of the file. The working
 * content is never modified here; edits are returned for the patch engine.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Patching.Planning;
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Patching.Engine.Batching;

public sealed class OperationBatchLlmExecutor : IOperationBatchLlmExecutor
{
    /// <summary>
    /// Line limit for sending the whole file on a first attempt; a retry skips it and checks only
    /// the character budget.
    /// </summary>
    internal const int WholeFileMaxLines = 900;
    // Character budget for sending the full file. The retry path doubles this, since a file that is too
    // large to send once still needs to be sendable when the first attempt produced a bad answer.
    internal const int WholeFileMaxCharacters = 45000;
    internal const int RetryWholeFileMaxCharacters = 90000;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<OperationBatchLlmExecutor> _logger;

    public OperationBatchLlmExecutor(IServiceScopeFactory scopeFactory, ILogger<OperationBatchLlmExecutor> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task<OperationBatchLlmExecutionResult> ExecuteAsync(
        OperationBatchLlmExecutionRequest request,
        CancellationToken cancellationToken)
    {
        // A scope per call, so the resolver and executor serve only this batch.
        using var scope = _scopeFactory.CreateScope();
        var promptResolver = scope.ServiceProvider.GetRequiredService<IPromptResolver>();
        var agentExecutor = scope.ServiceProvider.GetRequiredService<IAgentExecutor>();

        // Starts from the caller's retry text; the retry branches below replace it with their own.
        var retryInstruction = request.RetryInstruction;
        // The active set can shrink after a truncated reply. The operations cut off move to
        // deferredOperations and are then reported to the model as pending.
        var activeOperations = request.CurrentBatchOperations.ToArray();
        var deferredOperations = Array.Empty<ChangePlanOperation>();

        // Only the first attempt can continue to a second one, through the placeholder, truncation
        // or unmatched-edit branches; the second attempt returns from every branch.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // The very first request sends only a narrow window of the file, which gives the model a
            // truncated view of it and is the usual cause of edits that do not match. On a retry the
            // failure report already explains what was wrong, so the window is widened to the full file
            // rather than sending the same truncated view again.
            var batchWindow = ResolveBatchContextWindow(request, widenForRetry: attempt > 0);
            _logger.LogInformation(
                "batch_context_window_start={BatchContextWindowStart} batch_context_window_end={BatchContextWindowEnd} batch_context_window_whole_file={WholeFile} batch_context_file_lines={FileLines} batch_context_widened={Widened} batch={BatchIndex} targetPath={TargetPath}",
                batchWindow.StartLine,
                batchWindow.EndLine,
                batchWindow.IsWholeFile,
                SplitLines(request.WorkingContent).Count,
                attempt > 0,
                request.BatchIndex,
                request.TargetPath);
            // Deferred operations are counted as pending, so the model knows they exist but edits
            // only for the active ones.
            var pendingOperations = request.PendingOperations.Concat(deferredOperations).ToArray();
            var intent = BuildBatchIntent(request, batchWindow, retryInstruction, activeOperations, pendingOperations);
            var prompt = promptResolver.Resolve(intent, TaskType.Modify);
            _logger.LogInformation(
                "LLM request made for batch={BatchIndex} totalBatches={TotalBatches} targetPath={TargetPath} currentOperationCount={CurrentOperationCount} pendingOperationCount={PendingOperationCount}",
                request.BatchIndex,
                request.TotalBatches,
                request.TargetPath,
                activeOperations.Length,
                pendingOperations.Length);

            ExecutionEnvelope execution;
            try
            {
                execution = await agentExecutor.ExecuteModifyParseOnlyAsync(prompt, intent, saveDebugArtifact: false, attempt, cancellationToken);
            }
            catch (Exception ex)
            {
                // An exception whose message mentions a placeholder or contains an ellipsis gets
                // one retry with a stricter instruction; any other error, or any error on the
                // second attempt, ends the batch as a preview failure.
                if (attempt == 0 && IsPlaceholderFailure(ex))
                {
                    retryInstruction =
                        "Previous response used placeholder or abbreviated search text. Retry using only exact source lines visible in CURRENT_FILE_CONTEXT or batch_context_window. Do not use // ..., /* ... */, or ... in search or replace.";
                    continue;
                }

                return BuildFailureResult(
                    batchWindow,
                    AgentFailureType.PatchPreviewFailed,
                    $"Batch LLM execution failed: {ex.Message}");
            }

            // An empty edit list counts as success only when the no-change reason is
            // already_satisfied, after trimming and in any case. The working content is returned
            // as is and there is nothing to apply.
            if (execution.Result is ModifyResult localModify
                && localModify.Edits is not { Count: > 0 })
            {
                if (string.Equals(localModify.NoChangeReason?.Trim(), "already_satisfied", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation(
                        "batch_already_satisfied batch={BatchIndex} targetPath={TargetPath} operations={Operations}",
                        request.BatchIndex,
                        request.TargetPath,
                        activeOperations.Length);

                    return new OperationBatchLlmExecutionResult
                    {
                        Success = true,
                        AlreadySatisfied = true,
                        UpdatedContent = request.WorkingContent,
                        BatchContextWindowStartLine = batchWindow.StartLine,
                        BatchContextWindowEndLine = batchWindow.EndLine,
                        ValidationSource = "parseOnly"
                    };
                }
            }

            // Reached when the result is not a modify result, or when it has no edits and no
            // already_satisfied reason.
            if (execution.Result is not ModifyResult modify || modify.Edits is not { Count: > 0 })
            {
                if (attempt == 0 && IsTruncationFailure(execution))
                {
                    // Halves the batch. With 5 operations, 2 stay active and 3 are deferred; with
                    // 2, one and one; with 3, one and two. A single operation is retried unchanged
                    // with only the new instruction.
                    if (activeOperations.Length > 1)
                    {
                        var retryCount = Math.Max(1, activeOperations.Length / 2);
                        deferredOperations = activeOperations.Skip(retryCount).ToArray();
                        activeOperations = activeOperations.Take(retryCount).ToArray();
                    }

                    retryInstruction =
                        "Previous response was truncated before complete JSON. Retry with the smallest valid JSON response: one minimal localized edit if possible, no extra imports unless already required by visible code, no full method rewrites, and no additional scenarios beyond the current operation.";
                    continue;
                }

                return BuildFailureResult(
                    batchWindow,
                    AgentFailureType.PatchPreviewFailed,
                    "Batch LLM execution returned no structured edits.");
            }

            _logger.LogInformation(
                "batch_llm_edit_count={BatchLlmEditCount} batch={BatchIndex} targetPath={TargetPath}",
                modify.Edits.Count,
                request.BatchIndex,
                request.TargetPath);

            // Keep only edits whose search text genuinely appears in the file. An unmatched comparison
            // edit is harmless and only inflates validation counts; an unmatched *transform* edit means
            // the model did not see the real code and the change is incomplete.
            var applicableEdits = FilterApplicableEdits(request.WorkingContent, modify.Edits);
            // Counts edits the filter dropped; re-anchored edits are counted as applicable.
            var unmatchedEditCount = modify.Edits.Count - applicableEdits.Count;
            var hasPendingBatch = pendingOperations.Length > 0;

            if (unmatchedEditCount > 0)
            {
                _logger.LogInformation(
                    "batch_unmatched_edit_count={UnmatchedEditCount} batch_has_pending_batch={HasPendingBatch} batch={BatchIndex} targetPath={TargetPath}",
                    unmatchedEditCount,
                    hasPendingBatch,
                    request.BatchIndex,
                    request.TargetPath);
            }

            // Unmatched edits earn a retry only on the first attempt and only when nothing is
            // pending. When work is pending, the shortfall is accepted and is not added to the
            // missing count below.
            if (unmatchedEditCount > 0 && !hasPendingBatch && attempt == 0)
            {
                // Hand the model back the search text that is not there, rather than just reporting a count,
                // so it can see concretely where its answer is wrong.
                var unmatchedSearches = modify.Edits
                    .Where(edit => !applicableEdits.Contains(edit))
                    .Select(edit => (edit.Search ?? string.Empty).Trim())
                    .Where(search => !string.IsNullOrWhiteSpace(search))
                    .Take(3)
                    .ToArray();
                _logger.LogInformation(
                    "batch_unmatched_edit_retry batch={BatchIndex} targetPath={TargetPath} unmatched={Unmatched}",
                    request.BatchIndex,
                    request.TargetPath,
                    unmatchedSearches.Length);
                retryInstruction =
                    $"Your previous response included {unmatchedEditCount} edit(s) whose \"search\" text does not appear in this file, so they could not be " +
                    "applied and the change is incomplete. The text below was NOT found:\n\n" +
                    string.Join("\n---\n", unmatchedSearches.Select(search => Truncate(search, 600))) +
                    "\n\nDo not reproduce it from memory or from the instruction's description. Locate the real code in the file content you were given and copy " +
                    "those exact lines — including their indentation — as the search block. Re-emit every edit the change needs, including any that already applied.";
                continue;
            }

            // When not one edit could be placed and no retry is taken, the original edits go on to
            // the patch engine, whose strategies then place them or report the failure.
            if (applicableEdits.Count == 0)
            {
                applicableEdits = modify.Edits;
            }

            // The edits that could not be found are not skipped quietly: a "transform" edit that was never
            // applied leaves the code looking finished when it is not, so the count of missing operations
            // has to reach the step executor.
            var missingOperations = Math.Max(0, activeOperations.Length - applicableEdits.Count)
                + deferredOperations.Length
                + (hasPendingBatch ? 0 : unmatchedEditCount);

            return new OperationBatchLlmExecutionResult
            {
                Success = true,
                UpdatedContent = request.WorkingContent,
                AppliedEdits = applicableEdits,
                BatchContextWindowStartLine = batchWindow.StartLine,
                BatchContextWindowEndLine = batchWindow.EndLine,
                EditCount = applicableEdits.Count,
                NoOpEditCount = 0,
                MissingOperationCount = missingOperations,
                ValidationSource = "parseOnly"
            };
        }

        // The failure report uses the default first-attempt window.
        var finalWindow = ResolveBatchContextWindow(request);
        return BuildFailureResult(
            finalWindow,
            AgentFailureType.PatchValidationFailed,
            "Batch LLM execution exhausted retry attempts.");
    }

    /// <summary>
    /// A cut string ends with a marker line so the model can tell the quote is incomplete.
    /// </summary>
    private static string Truncate(string value, int maximum)
        => value.Length <= maximum ? value : value[..maximum] + "\n… (truncated)";

    /// <summary>
    /// Return the edits whose search text actually exists in the file. Line endings are normalized first
    /// because models regularly send "\r\n" search text against an "\n" file and should not fail for that.
    ///
    /// A search that does not match verbatim can still be right: models copy cited lines without their
    /// original indentation. A search that matches whitespace-insensitively is kept, and a single-line
    /// property edit is re-anchored on the real text rather than thrown away. When no edit applies at all,
    /// an empty list is returned.
    /// </summary>
    internal static IReadOnlyList<ModifyEdit> FilterApplicableEdits(string workingContent, IReadOnlyList<ModifyEdit> edits)
    {
        var normalizedContent = workingContent.Replace("\r\n", "\n", StringComparison.Ordinal);
        var applicable = new List<ModifyEdit>();

        foreach (var edit in edits)
        {
            var search = (edit.Search ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal);
            // An edit with a blank search is kept without any check.
            if (string.IsNullOrWhiteSpace(search))
            {
                applicable.Add(edit);
                continue;
            }

            if (normalizedContent.Contains(search, StringComparison.Ordinal))
            {
                applicable.Add(edit);
                continue;
            }

            // Whitespace-insensitive fallback: every run of whitespace becomes one space on both
            // sides, so "  if (x)\n    y();" matches "if (x) y();". The content is normalized
            // again for each edit that reaches this step.
            var content = Regex.Replace(normalizedContent, @"\s+", " ").Trim();
            var needle = Regex.Replace(search, @"\s+", " ").Trim();
            if (needle.Length > 0 && content.Contains(needle, StringComparison.Ordinal))
            {
                applicable.Add(edit);
                continue;
            }

            // Last resort for single-line "key: value" edits; the re-anchored copy takes the
            // original edit's place in the result.
            if (TryReanchorUniquePropertyValueEdit(normalizedContent, edit, out var reanchored))
            {
                applicable.Add(reanchored);
            }
        }

        // When not one edit can be placed, an empty list is returned, so the caller
        // counts every edit as unmatched in that case.
        return applicable;
    }

    /// <summary>
    /// Common small local-model failure: the fields inside one record-level object are correct, but the
    /// search line was copied with the wrong indentation. Re-anchor only when the property name and the
    /// current terminal value identify one unique line.
    /// </summary>
    private static bool TryReanchorUniquePropertyValueEdit(
        string normalizedContent,
        ModifyEdit edit,
        out ModifyEdit reanchored)
    {
        reanchored = edit;
        var search = (edit.Search ?? string.Empty).Trim();
        var replace = (edit.Replace ?? string.Empty).Trim();
        // Only single-line, non-empty search and replace texts qualify.
        if (search.Length == 0 || replace.Length == 0 || search.Contains('\n') || replace.Contains('\n'))
        {
            return false;
        }

        // Both sides must be "name: value" with the same name, and the value stops before a comma,
        // brace or newline.
        var searchMatch = Regex.Match(search, @"^(?<key>[A-Za-z_$][A-Za-z0-9_$]*)\s*:\s*(?<value>[^,}\r\n]+)$", RegexOptions.CultureInvariant);
        var replaceMatch = Regex.Match(replace, @"^(?<key>[A-Za-z_$][A-Za-z0-9_$]*)\s*:\s*(?<value>[^,}\r\n]+)$", RegexOptions.CultureInvariant);
        if (!searchMatch.Success || !replaceMatch.Success
            || !string.Equals(searchMatch.Groups["key"].Value, replaceMatch.Groups["key"].Value, StringComparison.Ordinal))
        {
            return false;
        }

        // The terminal is the last identifier in the searched value, e.g. "theme.palette.primary"
        // gives "primary". Candidates are compared on it rather than on the whole value.
        var searchTerminal = Regex.Matches(searchMatch.Groups["value"].Value, @"[A-Za-z_$][A-Za-z0-9_$]*", RegexOptions.CultureInvariant)
            .Select(match => match.Value)
            .LastOrDefault();
        if (string.IsNullOrWhiteSpace(searchTerminal))
        {
            return false;
        }

        var propertyPattern = Regex.Escape(searchMatch.Groups["key"].Value);
        // Every occurrence of the key in the file is a candidate, at any indentation, and only
        // those whose value ends in the same identifier remain. Exactly one must remain; zero or
        // several means no re-anchoring.
        var candidates = Regex.Matches(
                normalizedContent,
                @"\b" + propertyPattern + @"\s*:\s*(?<value>[^,}\r\n]+)",
                RegexOptions.CultureInvariant)
            .Cast<Match>()
            .Where(candidate =>
            {
                var candidateTerminal = Regex.Matches(candidate.Groups["value"].Value, @"[A-Za-z_$][A-Za-z0-9_$]*", RegexOptions.CultureInvariant)
                    .Select(match => match.Value)
                    .LastOrDefault();
                return string.Equals(candidateTerminal, searchTerminal, StringComparison.Ordinal);
            })
            .ToArray();
        if (candidates.Length != 1)
        {
            return false;
        }

        var matched = candidates[0];
        var colonIndex = matched.Value.IndexOf(':');
        if (colonIndex < 0)
        {
            return false;
        }

        // The new search is the file's own text, starting at the key, so the wrong indentation no
        // longer matters. The replacement keeps the file's spacing after the colon. Example: file
        // "color:  theme.primary", search "color: theme.primary" and replace "color:
        // theme.secondary" give search "color:  theme.primary" and replace "color:
        // theme.secondary".
        var prefix = matched.Value[..(colonIndex + 1)];
        var originalLead = new string(matched.Value[(colonIndex + 1)..].TakeWhile(char.IsWhiteSpace).ToArray());
        reanchored = edit with
        {
            Search = matched.Value,
            Replace = prefix + originalLead + replaceMatch.Groups["value"].Value.Trim()
        };
        return true;
    }

    /// <summary>
    /// Sections go in this order: current-file context, the chosen window, carried-over sections
    /// for the same file, and then the guidance text. Objective and original input each fall back
    /// to the other when blank.
    /// </summary>
    private static AgentIntent BuildBatchIntent(
        OperationBatchLlmExecutionRequest request,
        BatchContextWindow batchWindow,
        string? retryInstruction,
        IReadOnlyList<ChangePlanOperation> activeOperations,
        IReadOnlyList<ChangePlanOperation> pendingOperations)
    {
        var sections = new List<CodeContextSection>
        {
            BuildCurrentFileContextSection(request, batchWindow, activeOperations),
            new()
            {
                Path = request.TargetPath,
                Purpose = "batch_context_window",
                StartLine = batchWindow.StartLine,
                EndLine = batchWindow.EndLine,
                Content = batchWindow.Content,
                ContentHash = request.WorkingContentHash,
                Source = "patch_batch_executor"
            }
        };

        sections.AddRange(request.BaseRelevantSections.Where(section => ShouldCarryForwardBaseSection(section, request.TargetPath)));

        var objective = BuildBatchObjective(request, retryInstruction, activeOperations, pendingOperations.Count);
        sections.Add(new CodeContextSection
        {
            Path = request.TargetPath,
            Purpose = "batch_execution_guidance",
            Content = objective,
            ContentHash = request.WorkingContentHash,
            Source = "patch_batch_executor"
        });

        return new AgentIntent
        {
            Objective = string.IsNullOrWhiteSpace(request.Objective) ? request.OriginalUserRequest : request.Objective,
            OriginalInput = string.IsNullOrWhiteSpace(request.OriginalUserRequest) ? request.Objective : request.OriginalUserRequest,
            TargetPath = request.TargetPath,
            TargetFileContent = request.WorkingContent,
            WholeFileRewriteAuthorized = request.WholeFileRewriteAuthorized,
            IdeAction = BuildIdeAction(request, batchWindow),
            RelevantSections = sections,
            DiscoveredFiles = [request.TargetPath],
            UseLocal = false,
            OperationBatchIndex = request.BatchIndex,
            OperationBatchTotal = request.TotalBatches,
            CurrentOperationBatch = activeOperations.Select(operation => operation.Description).ToArray(),
            PendingOperationCount = pendingOperations.Count
        };
    }

    /// <summary>
    /// Returns null only when there is no active file, no selection text and the window is blank.
    /// The target falls back to the batch path when ActiveFile is null.
    /// </summary>
    private static AgentIdeActionContext? BuildIdeAction(OperationBatchLlmExecutionRequest request, BatchContextWindow batchWindow)
    {
        if (string.IsNullOrWhiteSpace(request.ActiveFile)
            && string.IsNullOrWhiteSpace(request.SelectedText)
            && string.IsNullOrWhiteSpace(batchWindow.Content))
        {
            return null;
        }

        return new AgentIdeActionContext
        {
            ActionId = "patch_batch_llm_execute",
            Source = "patch_batch_executor",
            TargetPath = request.ActiveFile ?? request.TargetPath
        };
    }

    /// <summary>
    /// Keeps only sections for this file, with paths compared after turning backslashes to slashes
    /// and ignoring case. It drops the two context purposes that are rebuilt here, so they are not
    /// sent twice. It also drops sections that have neither content nor members.
    /// </summary>
    private static bool ShouldCarryForwardBaseSection(CodeContextSection section, string? targetPath)
    {
        if (section is null)
        {
            return false;
        }

        var normalizedTarget = NormalizePath(targetPath);
        var normalizedSection = NormalizePath(section.Path);
        if (!string.Equals(normalizedSection, normalizedTarget, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var purpose = section.Purpose ?? string.Empty;
        if (string.Equals(purpose, "current_file_context", StringComparison.OrdinalIgnoreCase)
            || string.Equals(purpose, "batch_context_window", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(section.Content))
        {
            return (section.Members?.Count ?? 0) > 0;
        }

        return true;
    }

    private static CodeContextSection BuildCurrentFileContextSection(
        OperationBatchLlmExecutionRequest request,
        BatchContextWindow batchWindow,
        IReadOnlyList<ChangePlanOperation> activeOperations)
    {
        // The file is cut down to a header plus the window only in the cases
        // ShouldUseNarrowExecutionContext picks. Otherwise the full working content is sent
        // alongside the window, even when the window is partial.
        var content = ShouldUseNarrowExecutionContext(request, activeOperations)
            ? BuildFocusedFileContext(request.WorkingContent, batchWindow)
            : request.WorkingContent;

        return new CodeContextSection
        {
            Path = request.TargetPath,
            Purpose = "current_file_context",
            Content = content,
            ContentHash = request.WorkingContentHash,
            Source = "patch_batch_executor"
        };
    }

    /// <summary>
    /// Narrowing applies only to a batch of exactly one micro or small edit-type operation in a
    /// script or style file. It never applies when the caller's retry text reports a failed match.
    /// </summary>
    private static bool ShouldUseNarrowExecutionContext(
        OperationBatchLlmExecutionRequest request,
        IReadOnlyList<ChangePlanOperation> activeOperations)
    {
        if (ShouldDisableNarrowExecutionContextForRetry(request))
        {
            return false;
        }

        if (activeOperations.Count != 1)
        {
            return false;
        }

        var operation = activeOperations[0];
        var isWebOrUiFile = request.TargetPath.EndsWith(".tsx", StringComparison.OrdinalIgnoreCase)
                            || request.TargetPath.EndsWith(".jsx", StringComparison.OrdinalIgnoreCase)
                            || request.TargetPath.EndsWith(".ts", StringComparison.OrdinalIgnoreCase)
                            || request.TargetPath.EndsWith(".js", StringComparison.OrdinalIgnoreCase)
                            || request.TargetPath.EndsWith(".css", StringComparison.OrdinalIgnoreCase)
                            || request.TargetPath.EndsWith(".scss", StringComparison.OrdinalIgnoreCase);

        return isWebOrUiFile
               && operation.Size is ChangeSize.Micro or ChangeSize.Small
               && operation.Type is ChangeOperationType.ModifyMethodBody or ChangeOperationType.ModifyLogic or ChangeOperationType.FixBug or ChangeOperationType.AddValidation;
    }

    /// <summary>
    /// Reads only request.RetryInstruction, the text passed in by the caller.
    /// </summary>
    private static bool ShouldDisableNarrowExecutionContextForRetry(OperationBatchLlmExecutionRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.RetryInstruction))
        {
            return false;
        }

        return request.RetryInstruction.Contains("search block was not found", StringComparison.OrdinalIgnoreCase)
               || request.RetryInstruction.Contains("could not be applied", StringComparison.OrdinalIgnoreCase)
               || request.RetryInstruction.Contains("anchor was not found", StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildFocusedFileContext(string workingContent, BatchContextWindow batchWindow)
    {
        var lines = SplitLines(workingContent);
        var firstWindowLines = lines.Take(Math.Min(lines.Count, 40)).ToArray();
        if (firstWindowLines.Length == 0)
        {
            return batchWindow.Content;
        }

        var header = string.Join("\n", firstWindowLines).Trim();
        var focused = batchWindow.Content.Trim();
        if (string.IsNullOrWhiteSpace(focused))
        {
            return header;
        }

        var omitted = DescribeOmittedLines(batchWindow, lines.Count);
        if (focused.Contains(header, StringComparison.Ordinal))
        {
            return string.IsNullOrEmpty(omitted) ? focused : omitted + "\n" + focused;
        }

        return omitted + header + "\n\n// focused file context\n" + focused;
    }

    /// <summary>
    /// A window over part of the file announces itself. Without this the model is handed a fragment with
    /// no sign that it is a fragment, and an operation whose anchor lies outside the fragment gets edits whose
    /// search text cannot match anywhere. Says where the model's view ends so it can ask for the rest rather
    /// than guess at it.
    /// </summary>
    private static string DescribeOmittedLines(BatchContextWindow batchWindow, int fileLineCount)
    {
        if (batchWindow.IsWholeFile || fileLineCount <= 0)
        {
            return string.Empty;
        }

        var above = batchWindow.StartLine > 1 ? $"1-{batchWindow.StartLine - 1}" : null;
        var below = batchWindow.EndLine < fileLineCount ? $"{batchWindow.EndLine + 1}-{fileLineCount}" : null;
        var omittedRange = string.Join(" and ", new[] { above, below }.Where(part => part is not null));
        if (string.IsNullOrEmpty(omittedRange))
        {
            return string.Empty;
        }

        return $"// This is a PARTIAL view of a {fileLineCount}-line file: lines {omittedRange} are not shown.\n" +
               "// If an edit you were asked for belongs in the part you cannot see, say so in\n" +
               "// current_understanding and name the lines you need. Do not guess at unseen code.\n";
    }

    /// <summary>
    /// Picks the 1-based inclusive line range shown to the model. Each step below returns or adds
    /// ranges only when the earlier steps found nothing.
    /// </summary>
    internal static BatchContextWindow ResolveBatchContextWindow(
        OperationBatchLlmExecutionRequest request,
        bool widenForRetry = false)
    {
        // Splitting never yields an empty list; an empty file is one empty line. With lineCount at
        // least 1, every later clamp has a valid range.
        var lines = SplitLines(request.WorkingContent);
        var lineCount = Math.Max(1, lines.Count);
        var searchRanges = new List<(int Start, int End)>();
        // On a retry the character budget doubles and the line limit is skipped.
        var wholeFileCount = widenForRetry ? RetryWholeFileMaxCharacters : WholeFileMaxCharacters;

        // Give the model the whole file when it is small enough: a search block matched against a file
        // the model was shown only part of is what kept failing. The narrow window is kept for files too
        // large to send whole.
        if (widenForRetry || lineCount <= WholeFileMaxLines)
        {
            // Example: a 600-line, 40,000-character file is sent whole on the first attempt. A
            // 1,200-line, 60,000-character file is not, but on a retry it fits the 90,000 budget
            // and is sent whole.
            if (request.WorkingContent.Length <= wholeFileCount)
            {
                return CreateWindow(lines, 1, lineCount, lineCount);
            }
        }

        // Computed here but used only when collecting symbol hits below.
        var preferKeywordWindow = ShouldPreferKeywordWindow(request);
        var preferredKeywordRanges = new List<(int Start, int End)>();
        // Script files whose operation text mentions both a state term and a rendering term get
        // the whole file regardless of its size.
        if (RequiresDistantUiContext(request))
        {
            return CreateWindow(lines, 1, lineCount, lineCount);
        }

        if (ShouldUseEndOfFileScope(request.CurrentBatchOperations))
        {
            var tailStart = Math.Max(1, lineCount - 80);
            return CreateWindow(lines, tailStart, lineCount, lineCount);
        }

        // A "line N" mention gives lines N-40 to N+40, clamped; the first match across operations
        // and fields wins. CreateWindow pulls a number past the end back to the last line.
        var lineNumberScope = TryResolveLineNumberScope(request.CurrentBatchOperations);
        if (lineNumberScope.HasValue)
        {
            var start = Math.Max(1, lineNumberScope.Value - 40);
            var end = Math.Min(lineCount, lineNumberScope.Value + 40);
            return CreateWindow(lines, start, end, lineCount);
        }

        // For each operation, an exact anchor wins, then a symbol mention, then a keyword window
        // for that operation alone. The hits from all operations are merged into one range further
        // down.
        foreach (var operation in request.CurrentBatchOperations)
        {
            var found = false;
            if (!string.IsNullOrWhiteSpace(operation.AnchorText))
            {
                var anchorLines = SplitLines(operation.AnchorText);
                var start = FindExactAnchorStart(lines, anchorLines);
                if (start >= 0)
                {
                    // Anchor hits are stored as 1-based inclusive lines.
                    searchRanges.Add((start + 1, start + anchorLines.Count));
                    found = true;
                }
            }

            if (!found && !string.IsNullOrWhiteSpace(operation.TargetSymbol))
            {
                var symbolLine = FindSymbolLine(lines, operation.TargetSymbol);
                if (symbolLine >= 0)
                {
                    var range = (symbolLine + 1, Math.Min(lineCount, symbolLine + 12));
                    // For keyword-preferring UI edits, a symbol hit is held back. It is used only
                    // if no anchor or keyword hit turns up.
                    if (preferKeywordWindow)
                    {
                        preferredKeywordRanges.Add(range);
                    }
                    else
                    {
                        searchRanges.Add(range);
                    }
                    found = true;
                }
            }

            if (!found)
            {
                var operationKeywordWindow = TryInferKeywordWindow(lines, request, [operation]);
                if (operationKeywordWindow.HasValue)
                {
                    searchRanges.Add(operationKeywordWindow.Value);
                }
            }
        }

        // With no hit yet, a keyword-preferring edit tries a keyword window over the whole batch
        // before falling back to its held-back symbol hits.
        if (searchRanges.Count == 0 && preferKeywordWindow)
        {
            var keywordWindow = TryInferKeywordWindow(lines, request);
            if (keywordWindow.HasValue)
            {
                searchRanges.Add(keywordWindow.Value);
            }
        }

        if (searchRanges.Count == 0)
        {
            searchRanges.AddRange(preferredKeywordRanges);
        }

        // Next come the best-scoring member and then a batch-wide keyword window.
        if (searchRanges.Count == 0)
        {
            var memberWindow = TryInferMemberWindow(lines, request);
            if (memberWindow.HasValue)
            {
                searchRanges.Add(memberWindow.Value);
            }
        }

        if (searchRanges.Count == 0)
        {
            var keywordWindow = TryInferKeywordWindow(lines, request);
            if (keywordWindow.HasValue)
            {
                searchRanges.Add(keywordWindow.Value);
            }
        }

        if (searchRanges.Count == 0)
        {
            if (ShouldUseEndOfFileInsertionWindow(request.CurrentBatchOperations))
            {
                var tailStart = Math.Max(1, lineCount - 80);
                return CreateWindow(lines, tailStart, lineCount, lineCount);
            }

            var start = request.SelectionStartLine ?? 1;
            var end = request.SelectionEndLine ?? Math.Min(lineCount, start + 24);
            start = Math.Max(1, Math.Min(start, lineCount));
            end = Math.Max(start, Math.Min(end, lineCount));
            return CreateWindow(lines, start, end, lineCount);
        }

        var minStart = Math.Max(1, searchRanges.Min(range => range.Start) - 6);
        var maxEnd = Math.Min(lineCount, searchRanges.Max(range => range.End) + 12);
        // A lone method-body edit is widened to the enclosing method found by brace counting.
        if (request.CurrentBatchOperations.Count == 1
            && request.CurrentBatchOperations[0].Type == ChangeOperationType.ModifyMethodBody)
        {
            var targetSymbol = request.CurrentBatchOperations[0].TargetSymbol;
            (minStart, maxEnd) = ExpandToFullMethodBody(lines, minStart, maxEnd, targetSymbol);
        }

        return CreateWindow(lines, minStart, maxEnd, lineCount);
    }

    /// <summary>
    /// True for .tsx, .jsx, .ts and .js files when one operation's text names both a state term
    /// (hook, useState, "add ... state") and a rendering term (jsx, render, grid and the like).
    /// </summary>
    private static bool RequiresDistantUiContext(OperationBatchLlmExecutionRequest request)
    {
        var isWebUiFile = request.TargetPath.EndsWith(".tsx", StringComparison.OrdinalIgnoreCase)
                          || request.TargetPath.EndsWith(".jsx", StringComparison.OrdinalIgnoreCase)
                          || request.TargetPath.EndsWith(".ts", StringComparison.OrdinalIgnoreCase)
                          || request.TargetPath.EndsWith(".js", StringComparison.OrdinalIgnoreCase);
        if (!isWebUiFile)
        {
            return false;
        }

        return request.CurrentBatchOperations.Any(operation =>
        {
            var combined = string.Join(" ", new[]
            {
                operation.Description,
                operation.ExecutionInstruction,
                operation.ExecutionContext
            }.Where(value => !string.IsNullOrWhiteSpace(value)));
            if (string.IsNullOrWhiteSpace(combined))
            {
                return false;
            }

            var mentionsHook = Regex.IsMatch(
                combined,
                @"\b(hook|useState|useMemo|state\s+declaration|component\s+state|(?:add|create|introduce)\s+(?:\w+\s+){0,3}state)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            var mentionsRenderer = Regex.IsMatch(
                combined,
                @"\b(jsx|markup|render|element|grid|DataGrid|TextField|component\s+tree)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return mentionsHook && mentionsRenderer;
        });
    }

    private static (int Start, int End) ExpandToFullMethodBody(
        IReadOnlyList<string> sourceLines,
        int startLine,
        int endLine,
        string? targetSymbol = null)
    {
        var lineCount = Math.Max(1, sourceLines.Count);
        var safeStart = Math.Max(1, Math.Min(startLine, lineCount));
        var safeEnd = Math.Max(safeStart, Math.Min(endLine, lineCount));

        var methodDeclarationLine = -1;
        if (!string.IsNullOrWhiteSpace(targetSymbol))
        {
            methodDeclarationLine = FindMethodDeclarationLine(sourceLines, targetSymbol);
        }

        var searchFrom = methodDeclarationLine > 0 ? methodDeclarationLine : safeStart - 1;

        var declarationLine = -1;
        for (var i = Math.Max(0, searchFrom - 1); i >= 0; i--)
        {
            var line = sourceLines[i];
            if (!line.Contains('{'))
            {
                continue;
            }

            declarationLine = i + 1;
            break;
        }

        var expandedStart = declarationLine;
        if (declarationLine > 0)
        {
            expandedStart = Math.Max(1, declarationLine - 3);
        }

        var endLineCandidate = -1;
        var depth = 0;
        var seenOpenBrace = false;
        for (var i = Math.Max(0, searchFrom); i < sourceLines.Count; i++)
        {
            var line = sourceLines[i];
            foreach (var ch in line)
            {
                if (ch == '{')
                {
                    depth++;
                    seenOpenBrace = true;
                    continue;
                }

                if (ch != '}')
                {
                    continue;
                }

                depth--;
                if (seenOpenBrace && depth <= 0)
                {
                    endLineCandidate = i + 1;
                    break;
                }
            }

            if (endLineCandidate > 0)
            {
                break;
            }
        }

        var expandedEnd = endLineCandidate > 0
            ? Math.Min(lineCount, endLineCandidate + 2)
            : safeEnd;
        var resultStart = expandedStart > 0 ? expandedStart : safeStart;

        return (resultStart, expandedEnd);
    }

    /// <summary>
    /// Returns the 0-based index of the first line declaring the symbol in one of four forms: a
    /// method with an access modifier, a const/let/var arrow function, a named function, or a
    /// shorthand method. Returns -1 when there is none. The symbol is escaped, so it is matched
    /// literally.
    /// </summary>
    private static int FindMethodDeclarationLine(IReadOnlyList<string> sourceLines, string symbol)
    {
        for (var i = 0; i < sourceLines.Count; i++)
        {
            var line = sourceLines[i];

            // Named C#/Java-style method: "public string Foo(...)"
            if (Regex.IsMatch(
                    line,
                    @"\b(?:public|private|protected|internal)\s+(?:static\s+|async\s+|virtual\s+|override\s+|sealed\s+|new\s+)*[\w<>\[\],\s?]+\s+" + Regex.Escape(symbol) + @"\s*\(",
                    RegexOptions.CultureInvariant))
            {
                return i;
            }

            // Arrow-function const: "const Foo = (...) =>" or "const Foo = name =>"
            if (Regex.IsMatch(
                    line,
                    @"\b(?:const|let|var)\s+" + Regex.Escape(symbol) + @"\s*=\s*(?:async\s*)?(?:\([^)]*\)|[A-Za-z_][A-Za-z0-9_]*)\s*=>",
                    RegexOptions.CultureInvariant))
            {
                return i;
            }

            // Named function: "function Foo(...)"
            if (Regex.IsMatch(
                    line,
                    @"\bfunction\s+" + Regex.Escape(symbol) + @"\s*\(",
                    RegexOptions.CultureInvariant))
            {
                return i;
            }

            // TypeScript method shorthand inside class/object: "Foo(...) {" or "Foo(...): Type {"
            if (Regex.IsMatch(
                    line,
                    @"^\s*(?:async\s+)?(?:static\s+)?(?:[\w<>\[\],\s?]+\s+)?" + Regex.Escape(symbol) + @"\s*\([^)]*\)\s*(?:\{|:)",
                    RegexOptions.CultureInvariant))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Only a single-operation batch in a .tsx, .jsx, .ts or .js file can prefer keywords. Its
    /// objective or operation text must also name a UI word such as label, button or placeholder.
    /// </summary>
    private static bool ShouldPreferKeywordWindow(OperationBatchLlmExecutionRequest request)
    {
        if (request.CurrentBatchOperations.Count != 1)
        {
            return false;
        }

        var operation = request.CurrentBatchOperations[0];
        var isWebUiFile = request.TargetPath.EndsWith(".tsx", StringComparison.OrdinalIgnoreCase)
                          || request.TargetPath.EndsWith(".jsx", StringComparison.OrdinalIgnoreCase)
                          || request.TargetPath.EndsWith(".ts", StringComparison.OrdinalIgnoreCase)
                          || request.TargetPath.EndsWith(".js", StringComparison.OrdinalIgnoreCase);

        if (!isWebUiFile)
        {
            return false;
        }

        var combined = string.Join(" ", new[]
        {
            request.Objective,
            operation.Description,
            operation.ExecutionInstruction,
            operation.ExecutionContext
        }.Where(value => !string.IsNullOrWhiteSpace(value)));

        if (string.IsNullOrWhiteSpace(combined))
        {
            return false;
        }

        return Regex.IsMatch(
            combined,
            @"\b(empty|label|text|message|placeholder|tooltip|title|caption|status|chip|button|render|display|jsx|ui)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static BatchContextWindow CreateWindow(IReadOnlyList<string> lines, int startLine, int endLine, int lineCount)
    {
        var safeStart = Math.Max(1, Math.Min(startLine, lineCount));
        var safeEnd = Math.Max(safeStart, Math.Min(endLine, lineCount));
        var content = JoinLines(lines.Skip(safeStart - 1).Take(safeEnd - safeStart + 1).ToArray(), "\n");
        return new BatchContextWindow(safeStart, safeEnd, content)
        {
            IsWholeFile = safeStart == 1 && safeEnd >= lineCount
        };
    }

    /// <summary>
    /// Returns the 0-based index of the first run of file lines equal to the anchor lines after
    /// trimming each line, or -1. Indentation differences are ignored; extra or missing blank lines
    /// are not.
    /// </summary>
    private static int FindExactAnchorStart(IReadOnlyList<string> sourceLines, IReadOnlyList<string> anchorLines)
    {
        if (sourceLines.Count == 0 || anchorLines.Count == 0 || sourceLines.Count < anchorLines.Count)
        {
            return -1;
        }

        for (var start = 0; start <= sourceLines.Count - anchorLines.Count; start++)
        {
            var matches = true;
            for (var offset = 0; offset < anchorLines.Count; offset++)
            {
                if (!string.Equals(sourceLines[start + offset].Trim(), anchorLines[offset].Trim(), StringComparison.Ordinal))
                {
                    matches = false;
                    break;
                }
            }

            if (matches)
            {
                return start;
            }
        }

        return -1;
    }

    /// <summary>
    /// Scores every declared member against tokens from the objective and the operation
    /// descriptions and symbols. The highest positive score wins, and ties go to the earlier
    /// member. The window is that member plus 6 lines before and 12 after.
    /// </summary>
    private static (int Start, int End)? TryInferMemberWindow(
        IReadOnlyList<string> sourceLines,
        OperationBatchLlmExecutionRequest request)
    {
        var candidates = FindMemberCandidates(sourceLines);
        if (candidates.Count == 0)
        {
            return null;
        }

        var combinedIntent = string.Join(" ", new[]
        {
            request.Objective
        }.Concat(request.CurrentBatchOperations.Select(operation => $"{operation.Description} {operation.TargetSymbol}")));

        var intentTokens = TokenizeIdentifierText(combinedIntent);
        if (intentTokens.Count == 0)
        {
            return null;
        }

        var best = candidates
            .Select(candidate => new { Candidate = candidate, Score = ScoreMemberCandidate(candidate, intentTokens) })
            .Where(scored => scored.Score > 0)
            .OrderByDescending(scored => scored.Score)
            .ThenBy(scored => scored.Candidate.Start)
            .FirstOrDefault();

        if (best is null)
        {
            return null;
        }

        var lineCount = Math.Max(1, sourceLines.Count);
        var startLine = Math.Max(1, best.Candidate.Start - 6);
        var endLine = Math.Min(lineCount, best.Candidate.End + 12);
        return (startLine, endLine);
    }

    /// <summary>
    /// Each line is tried against the method, function and arrow patterns in that order; the first
    /// match names the member. NearbyText joins up to 8 lines starting 3 above the declaration,
    /// e.g. a declaration at index 10 takes indexes 7-14.
    /// </summary>
    private static IReadOnlyList<MemberCandidate> FindMemberCandidates(IReadOnlyList<string> sourceLines)
    {
        var candidates = new List<MemberCandidate>();
        var methodPattern = new Regex(
            @"\b(?:public|private|protected|internal)\s+(?:static\s+|async\s+|virtual\s+|override\s+|sealed\s+|new\s+)*[\w<>\[\],\s?]+\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*\(",
            RegexOptions.CultureInvariant);
        var functionPattern = new Regex(
            @"\bfunction\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*\(",
            RegexOptions.CultureInvariant);
        var arrowPattern = new Regex(
            @"\b(?:const|let|var)\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*=\s*(?:async\s*)?(?:\([^)]*\)|[A-Za-z_][A-Za-z0-9_]*)\s*=>",
            RegexOptions.CultureInvariant);

        for (var index = 0; index < sourceLines.Count; index++)
        {
            var line = sourceLines[index];
            var methodMatch = methodPattern.Match(line);
            if (!methodMatch.Success)
            {
                methodMatch = functionPattern.Match(line);
            }

            if (!methodMatch.Success)
            {
                methodMatch = arrowPattern.Match(line);
            }

            if (!methodMatch.Success)
            {
                continue;
            }

            var name = methodMatch.Groups["name"].Value;
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var start = index + 1;
            var end = FindMemberEndLine(sourceLines, index);
            var nearby = string.Join(" ", sourceLines.Skip(Math.Max(0, index - 3)).Take(Math.Min(sourceLines.Count - Math.Max(0, index - 3), 8)));
            candidates.Add(new MemberCandidate(name, start, end, nearby));
        }

        return candidates;
    }

    /// <summary>
    /// Scores each line against keyword tokens from the objective and the given operations, or the
    /// whole batch when none are given. The best line seeds a cluster of the top 8 hits lying
    /// within 12 lines of it. The window spans that cluster with 6 lines before and 12 after.
    /// </summary>
    private static (int Start, int End)? TryInferKeywordWindow(
        IReadOnlyList<string> sourceLines,
        OperationBatchLlmExecutionRequest request,
        IReadOnlyList<ChangePlanOperation>? operations = null)
    {
        if (sourceLines.Count == 0)
        {
            return null;
        }

        var evidence = string.Join(" ", new[]
        {
            request.Objective
        }.Concat((operations ?? request.CurrentBatchOperations)
            .Select(operation => $"{operation.Description} {operation.ExecutionInstruction} {operation.ExecutionContext} {operation.TargetSymbol}")));

        var evidenceTokens = TokenizeKeywordEvidence(evidence);
        if (evidenceTokens.Count == 0)
        {
            return null;
        }

        // Any of these tokens switches on the extra weights for empty-state lines in
        // ScoreKeywordLine.
        var prefersEmptyStateText = evidenceTokens.Contains("empty")
                                    || evidenceTokens.Contains("data")
                                    || evidenceTokens.Contains("orders")
                                    || evidenceTokens.Contains("productions")
                                    || evidenceTokens.Contains("report");

        var scoredHits = new List<(int Index, int Score)>();
        for (var index = 0; index < sourceLines.Count; index++)
        {
            var score = ScoreKeywordLine(sourceLines[index], evidenceTokens, request.TargetPath, prefersEmptyStateText);
            if (score <= 0)
            {
                continue;
            }

            scoredHits.Add((index, score));
        }

        if (scoredHits.Count == 0)
        {
            return null;
        }

        var topHits = scoredHits
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Index)
            .Take(8)
            .ToArray();

        var seedIndex = topHits[0].Index;
        var clusteredHits = topHits
            .Where(item => Math.Abs(item.Index - seedIndex) <= 12)
            .ToArray();

        var minLine = clusteredHits.Min(item => item.Index);
        var maxLine = clusteredHits.Max(item => item.Index);
        var lineCount = Math.Max(1, sourceLines.Count);
        return (
            StartLine: Math.Max(1, minLine + 1 - 6),
            EndLine: Math.Min(lineCount, maxLine + 1 + 12));
    }

    /// <summary>
    /// Returns the 1-based line where the braces opened from the declaration first balance. Without
    /// such a line it returns the declaration index plus 24, capped at the line count.
    /// </summary>
    private static int FindMemberEndLine(IReadOnlyList<string> sourceLines, int declarationIndex)
    {
        var depth = 0;
        var encounteredOpenBrace = false;
        for (var index = declarationIndex; index < sourceLines.Count; index++)
        {
            foreach (var ch in sourceLines[index])
            {
                if (ch == '{')
                {
                    depth++;
                    encounteredOpenBrace = true;
                    continue;
                }

                if (ch != '}')
                {
                    continue;
                }

                depth--;
                if (encounteredOpenBrace && depth <= 0)
                {
                    return index + 1;
                }
            }
        }

        return Math.Min(sourceLines.Count, declarationIndex + 24);
    }

    /// <summary>
    /// A shared token scores 10. A candidate token of 4 or more characters contained in an intent
    /// token of 5 or more adds 4, so an exact shared token scores both. An [Http attribute nearby
    /// adds 3 when the intent has "action". Example: candidate tokens export and report against the
    /// same intent tokens give 20 + 8 = 28.
    /// </summary>
    private static int ScoreMemberCandidate(MemberCandidate candidate, ISet<string> intentTokens)
    {
        var candidateTokens = TokenizeIdentifierText($"{candidate.Name} {candidate.NearbyText}");
        var score = candidateTokens.Count(token => intentTokens.Contains(token)) * 10;

        foreach (var token in candidateTokens)
        {
            if (intentTokens.Any(intentToken =>
                    intentToken.Length >= 5 &&
                    token.Length >= 4 &&
                    intentToken.Contains(token, StringComparison.OrdinalIgnoreCase)))
            {
                score += 4;
            }
        }

        if (candidate.NearbyText.Contains("[Http", StringComparison.OrdinalIgnoreCase)
            && intentTokens.Contains("action"))
        {
            score += 3;
        }

        return score;
    }

    /// <summary>
    /// Scores one line as follows. A line token found in the evidence adds 6. An evidence token
    /// anywhere in the line, with punctuation spaced out, adds 2, or 4 when it has 6 or more
    /// characters. Script files add bonuses for markup, label-like attributes and "No " text.
    /// Example: in a .tsx file with evidence {empty, orders}, "&lt;Typography&gt;No orders
    /// found&lt;/Typography&gt;" scores 6 + 4 + 2 + 3 + 12 + 6 = 33.
    /// </summary>
    private static int ScoreKeywordLine(
        string line,
        ISet<string> evidenceTokens,
        string targetPath,
        bool prefersEmptyStateText)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return 0;
        }

        var normalizedLine = NormalizeLineForKeywordSearch(line);
        var lineTokens = TokenizeKeywordEvidence(line);
        var score = lineTokens.Count(token => evidenceTokens.Contains(token)) * 6;

        foreach (var token in evidenceTokens)
        {
            if (token.Length < 3)
            {
                continue;
            }

            if (normalizedLine.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                score += token.Length >= 6 ? 4 : 2;
            }
        }

        var isWebUiFile = targetPath.EndsWith(".tsx", StringComparison.OrdinalIgnoreCase)
                          || targetPath.EndsWith(".jsx", StringComparison.OrdinalIgnoreCase)
                          || targetPath.EndsWith(".ts", StringComparison.OrdinalIgnoreCase)
                          || targetPath.EndsWith(".js", StringComparison.OrdinalIgnoreCase);

        if (isWebUiFile)
        {
            if (line.Contains('<') || line.Contains("/>"))
            {
                score += 2;
            }

            if (line.Contains("label=", StringComparison.Ordinal)
                || line.Contains("placeholder=", StringComparison.Ordinal)
                || line.Contains("title=", StringComparison.Ordinal)
                || line.Contains("aria-label", StringComparison.Ordinal)
                || line.Contains("empty", StringComparison.OrdinalIgnoreCase)
                || line.Contains("No ", StringComparison.Ordinal))
            {
                score += 3;
            }

            if (prefersEmptyStateText)
            {
                if (line.Contains("No ", StringComparison.Ordinal))
                {
                    score += 12;
                }

                if (line.Contains("empty", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("Typography", StringComparison.Ordinal)
                    || line.Contains("<Box", StringComparison.Ordinal)
                    || line.Contains("{orders.length", StringComparison.Ordinal)
                    || line.Contains("{productions.length", StringComparison.Ordinal))
                {
                    score += 6;
                }
            }
        }

        return score;
    }

    /// <summary>
    /// Splits camel case and separators and keeps parts of 3 or more characters, lower-cased with
    /// suffixes trimmed. For example, "GetOrderRequest" gives get, order and request, while an
    /// all-lowercase "saveorder" becomes save.
    /// </summary>
    private static ISet<string> TokenizeIdentifierText(string value)
    {
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(value))
        {
            return tokens;
        }

        foreach (Match match in Regex.Matches(value, @"[A-Za-z][A-Za-z0-9]*", RegexOptions.CultureInvariant))
        {
            foreach (var token in SplitIdentifier(match.Value))
            {
                if (token.Length >= 3)
                {
                    tokens.Add(NormalizeIntentToken(token));
                }
            }
        }

        return tokens;
    }

    /// <summary>
    /// Splits the same way, but the length is checked after normalizing and stop words are dropped.
    /// </summary>
    private static ISet<string> TokenizeKeywordEvidence(string value)
    {
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(value))
        {
            return tokens;
        }

        foreach (Match match in Regex.Matches(value, @"[A-Za-z][A-Za-z0-9_-]*", RegexOptions.CultureInvariant))
        {
            foreach (var token in SplitIdentifier(match.Value))
            {
                var normalized = NormalizeIntentToken(token);
                if (normalized.Length < 3)
                {
                    continue;
                }

                if (IsKeywordStopWord(normalized))
                {
                    continue;
                }

                tokens.Add(normalized);
            }
        }

        return tokens;
    }

    /// <summary>
    /// Splits where a lower-case letter or digit meets an upper-case letter, and at runs of
    /// underscores, hyphens or whitespace. "HTTPServer" stays whole because no lower-case letter
    /// comes before its capitals.
    /// </summary>
    private static IEnumerable<string> SplitIdentifier(string value)
    {
        foreach (var part in Regex.Split(value, @"(?<=[a-z0-9])(?=[A-Z])|[_\-\s]+", RegexOptions.CultureInvariant))
        {
            if (!string.IsNullOrWhiteSpace(part))
            {
                yield return part;
            }
        }
    }

    /// <summary>
    /// Trims a trailing "request" or "order" only when at least 3 characters remain, so "reorder"
    /// is untouched but "purchaseorder" becomes "purchase".
    /// </summary>
    private static string NormalizeIntentToken(string token)
    {
        var value = token.Trim().ToLowerInvariant();
        if (value.EndsWith("request", StringComparison.Ordinal) && value.Length > "request".Length + 2)
        {
            value = value[..^"request".Length];
        }

        if (value.EndsWith("order", StringComparison.Ordinal) && value.Length > "order".Length + 2)
        {
            value = value[..^"order".Length];
        }

        return value;
    }

    private static string NormalizeLineForKeywordSearch(string line)
    {
        return Regex.Replace(line ?? string.Empty, @"[^A-Za-z0-9]+", " ").ToLowerInvariant();
    }

    private static bool IsKeywordStopWord(string token)
    {
        return token switch
        {
            "the" or "with" or "from" or "into" or "only" or "this" or "that" or "when" or "user" or "vary" or
            "file" or "line" or "like" or "more" or "show" or "look" or "change" or
            "render" or "rendering" or "likely" or "ensure" or "selected" or "exact" or "criteria" or
            "text" or "jsx" or "component" or "function" or "renders" or "shows" or "where" or "replace" or "message" or
            "friendly" or "react" => true,
            _ => false
        };
    }

    /// <summary>
    /// Returns the 0-based index of the first line that contains the trimmed symbol as a whole
    /// word. That line can be a use of the symbol rather than its declaration.
    /// </summary>
    private static int FindSymbolLine(IReadOnlyList<string> sourceLines, string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return -1;
        }

        var pattern = new Regex(@"\b" + Regex.Escape(symbol.Trim()) + @"\b", RegexOptions.CultureInvariant);

        for (var i = 0; i < sourceLines.Count; i++)
        {
            if (pattern.IsMatch(sourceLines[i]))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Lines go in this order: objective, batch header, one line per active operation, completed
    /// operations, pending count, diagnosis, and the retry text last. Blank lines are dropped, so a
    /// blank objective leaves no empty first line.
    /// </summary>
    internal static string BuildBatchObjective(
        OperationBatchLlmExecutionRequest request,
        string? retryInstruction,
        IReadOnlyList<ChangePlanOperation> activeOperations,
        int pendingOperationCount)
    {
        var lines = new List<string>
        {
            request.Objective,
            "Current operation batch:"
        };

        lines.AddRange(activeOperations.Select(BuildOperationGuidanceLine));

        if (request.CompletedOperations.Count > 0)
        {
            lines.Add("Already applied prior operations:");
            lines.AddRange(request.CompletedOperations.Select(operation => $"- {operation.Description}"));
        }

        if (pendingOperationCount > 0)
        {
            lines.Add($"Pending operations not in this response: {pendingOperationCount}");
        }

        if (!string.IsNullOrWhiteSpace(request.EstablishedCause))
        {
            lines.Add("The diagnosis this change was planned from:");
            lines.Add(request.EstablishedCause.Trim());
            lines.Add("Your edits for this file must also satisfy every item under \"What the fix has to do\" that applies to this file - what it must match, and what it must still include and leave out - even where the operation above names less.");
        }

        if (!string.IsNullOrWhiteSpace(retryInstruction))
        {
            lines.Add(retryInstruction.Trim());
        }

        return string.Join("\n", lines.Where(line => !string.IsNullOrWhiteSpace(line)));
    }

    /// <summary>
    /// Example: "- Add null check | Target member: Save | Context: ...". The instruction is left
    /// out when it equals the description.
    /// </summary>
    private static string BuildOperationGuidanceLine(ChangePlanOperation operation)
    {
        var parts = new List<string>
        {
            $"- {operation.Description}"
        };

        if (!string.IsNullOrWhiteSpace(operation.TargetSymbol))
        {
            parts.Add($"Target member: {operation.TargetSymbol}");
        }

        if (!string.IsNullOrWhiteSpace(operation.ExecutionInstruction)
            && !string.Equals(operation.ExecutionInstruction, operation.Description, StringComparison.Ordinal))
        {
            parts.Add($"Instruction: {operation.ExecutionInstruction}");
        }

        if (!string.IsNullOrWhiteSpace(operation.ExecutionContext))
        {
            parts.Add($"Context: {operation.ExecutionContext}");
        }

        return string.Join(" | ", parts);
    }

    /// <summary>
    /// A reply counts as truncated based on the parse-error wording or the provider's failure type.
    /// This is the only case in which a batch gets split.
    /// </summary>
    private static bool IsTruncationFailure(ExecutionEnvelope execution)
    {
        var parseError = execution.ParseError ?? string.Empty;
        var providerFailure = execution.ProviderResponse?.FailureType ?? string.Empty;
        return parseError.Contains("truncated", StringComparison.OrdinalIgnoreCase)
               || parseError.Contains("middle of a JSON string", StringComparison.OrdinalIgnoreCase)
               || string.Equals(providerFailure, "LlmOutputTruncated", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Judged from the exception message only; any message containing three dots qualifies.
    /// </summary>
    private static bool IsPlaceholderFailure(Exception exception)
    {
        var message = exception.Message ?? string.Empty;
        return message.Contains("placeholder", StringComparison.OrdinalIgnoreCase)
               || message.Contains("// ...", StringComparison.Ordinal)
               || message.Contains("...", StringComparison.Ordinal);
    }

    /// <summary>
    /// Looks for "at the end of the file" or "at the end of file" in the description or
    /// instruction, in any case.
    /// </summary>
    private static bool ShouldUseEndOfFileScope(IReadOnlyList<ChangePlanOperation> operations)
    {
        return operations.Any(operation =>
        {
            var combined = string.Join(" ", new[]
            {
                operation.Description,
                operation.ExecutionInstruction
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

            if (string.IsNullOrWhiteSpace(combined))
            {
                return false;
            }

            return Regex.IsMatch(
                combined,
                @"\bat\s+the\s+end\s+(of\s+the\s+file|of\s+file)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        });
    }

    private static int? TryResolveLineNumberScope(IReadOnlyList<ChangePlanOperation> operations)
    {
        foreach (var operation in operations)
        {
            var candidates = new[]
            {
                operation.ExecutionInstruction,
                operation.ExecutionContext,
                operation.Description
            };

            foreach (var candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                var match = Regex.Match(
                    candidate,
                    @"\b(?:line|at\s+line|after\s+line|before\s+line|around\s+line|line\s+number)\s+(\d+)\b",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (match.Success && int.TryParse(match.Groups[1].Value, out var lineNumber))
                {
                    return lineNumber;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// True when any operation adds a test, or when any description reads like adding a member,
    /// such as "create method" or "add a test".
    /// </summary>
    private static bool ShouldUseEndOfFileInsertionWindow(IReadOnlyList<ChangePlanOperation> operations)
    {
        return operations.Any(operation =>
                operation.Type == ChangeOperationType.AddTest
                || (operation.Type == ChangeOperationType.AddMethod && LooksLikeMemberAddition(operation.Description)))
            || operations.Any(operation => LooksLikeMemberAddition(operation.Description));
    }

    /// <summary>
    /// An add, insert or create verb followed within 80 characters by a member-like noun such as
    /// test, method or case.
    /// </summary>
    private static bool LooksLikeMemberAddition(string description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return false;
        }

        return Regex.IsMatch(
            description,
            @"\b(add|insert|create)\b[\s\S]{0,80}\b(test|tests|coverage|method|member|case|scenario)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Failure results leave UpdatedContent at its empty default and report the window that was
    /// used.
    /// </summary>
    private static OperationBatchLlmExecutionResult BuildFailureResult(
        BatchContextWindow batchWindow,
        AgentFailureType failureType,
        string failureMessage,
        int editCount = 0,
        int noOpEditCount = 0,
        int missingOperationCount = 0)
    {
        return new OperationBatchLlmExecutionResult
        {
            Success = false,
            FailureType = failureType,
            FailureMessage = failureMessage,
            BatchContextWindowStartLine = batchWindow.StartLine,
            BatchContextWindowEndLine = batchWindow.EndLine,
            EditCount = editCount,
            NoOpEditCount = noOpEditCount,
            MissingOperationCount = missingOperationCount,
            ValidationSource = "workingContent"
        };
    }

    private static int CountLines(string content)
        => SplitLines(content).Count;

    /// <summary>
    /// CRLF becomes LF before splitting. A trailing newline yields a final empty line, which counts
    /// toward the line count.
    /// </summary>
    private static IReadOnlyList<string> SplitLines(string content)
        => content.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');

    private static string JoinLines(IReadOnlyList<string> lines, string newLine)
        => string.Join(newLine, lines);

    /// <summary>
    /// Blank paths become null, so two blank paths compare equal in ShouldCarryForwardBaseSection.
    /// </summary>
    private static string? NormalizePath(string? path)
        => string.IsNullOrWhiteSpace(path) ? null : path.Replace('\\', '/').Trim();

    /// <summary>
    /// A 1-based inclusive line range with its joined text; IsWholeFile is set by CreateWindow.
    /// </summary>
    internal readonly record struct BatchContextWindow(int StartLine, int EndLine, string Content)
    {
        public bool IsWholeFile { get; init; }
    }

    /// <summary>
    /// A declared member's name, its 1-based start and end lines, and the surrounding text used for
    /// scoring.
    /// </summary>
    private sealed record MemberCandidate(string Name, int Start, int End, string NearbyText);
}
