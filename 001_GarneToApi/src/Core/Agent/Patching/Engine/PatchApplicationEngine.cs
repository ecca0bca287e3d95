/*
 * Plans, previews and writes whole-file patches for one target inside a workspace root. PlanAsync
 * resolves the path, takes the source from disk or an override, and runs the selector's strategies
 * in order until one yields full proposed content; the plan's single operation carries the entire
 * old and new text. PreviewAsync hashes that content and renders a unified diff without touching
 * disk. ApplyApprovedAsync re-hashes the file against the plan's original hash, checks the
 * proposal against the preview hash, asks the write policy, writes, and reads back to confirm.
 * Hashes from each stage are compared with one another, so they all come from the one injected
 * hash service.
 */
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Patching.Engine.Strategies;
using GarneTo.Api.Core.Agent.Safety;

namespace GarneTo.Api.Core.Agent.Patching.Engine;

public sealed class PatchApplicationEngine : IPatchApplicationEngine
{
    /// <summary>
    /// Decides which strategies PlanAsync tries and in what order; PlanAsync stops at the first
    /// success or terminal failure.
    /// </summary>
    private readonly PatchStrategySelector _selector;
    /// <summary>
    /// Used for the original, proposed and post-write hashes, and shared with the range-hash
    /// strategy.
    /// </summary>
    private readonly IContentHashService _contentHashService;
    private readonly CSharpAstSymbolPatchStrategy _csharpAst;
    private readonly RangeHashPatchStrategy _rangeHash;
    private readonly ContextWindowAnchorPatchStrategy _contextWindow;
    private readonly ExactSearchReplacePatchStrategy _exactSearchReplace;
    private readonly NormalizedSearchReplacePatchStrategy _normalizedSearchReplace;
    private readonly TokenAwareFuzzyPatchStrategy _tokenAwareFuzzy;
    private readonly LlmReanchorPatchStrategy _llmReanchor;

    public PatchApplicationEngine(
        PatchStrategySelector? selector = null,
        IContentHashService? contentHashService = null)
    {
        // Null arguments fall back to fresh default instances, so the parameterless form builds a
        // fully working engine.
        _selector = selector ?? new PatchStrategySelector();
        _contentHashService = contentHashService ?? new ContentHashService();
        _csharpAst = new CSharpAstSymbolPatchStrategy();
        // The range-hash strategy receives this same hash service instance rather than its own.
        _rangeHash = new RangeHashPatchStrategy(_contentHashService);
        _contextWindow = new ContextWindowAnchorPatchStrategy();
        _exactSearchReplace = new ExactSearchReplacePatchStrategy();
        _normalizedSearchReplace = new NormalizedSearchReplacePatchStrategy();
        _tokenAwareFuzzy = new TokenAwareFuzzyPatchStrategy();
        _llmReanchor = new LlmReanchorPatchStrategy();
    }

    // Explicit user/policy outcomes that retrying another strategy would not change —
    // stop instead of re-attempting the same denial or conflict five more times.
    private static bool IsTerminalPatchOutcome(AgentFailureType? failureType) =>
        failureType is AgentFailureType.StaleFileHash
            or AgentFailureType.ScopeViolation
            or AgentFailureType.PolicyDenied
            or AgentFailureType.NoChangeNeeded
            or AgentFailureType.SuggestedCleanup;

    /// <summary>
    /// The work is synchronous and every path returns an already completed task. Attempts are
    /// recorded in the order tried, and a success returns immediately.
    /// </summary>
    public Task<PatchPlanResult> PlanAsync(PatchIntent intent, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Null here means the root or target was blank, or the target resolves outside the
        // workspace root.
        var absolutePath = ResolveTargetPath(intent.WorkspaceRoot, intent.TargetPath);
        if (absolutePath is null)
        {
            return Task.FromResult(new PatchPlanResult
            {
                Success = false,
                FailureType = AgentFailureType.PatchAnchorNotFound,
                FailureMessage = "Target file for patch planning was not found."
            });
        }

        // A missing file becomes a creation plan only when there is no source override and the
        // intent is a single create-style edit; otherwise the next check reports it as not found.
        if (intent.SourceContentOverride is null &&
            !File.Exists(absolutePath) &&
            TryBuildNewFilePlan(intent, absolutePath, out var newFilePlan))
        {
            // TryBuildNewFilePlan sets its out value whenever it returns true, so the
            // null-forgiving operator holds here.
            return Task.FromResult(newFilePlan!);
        }

        if (intent.SourceContentOverride is null && !File.Exists(absolutePath))
        {
            return Task.FromResult(new PatchPlanResult
            {
                Success = false,
                FailureType = AgentFailureType.PatchAnchorNotFound,
                FailureMessage = "Target file for patch planning was not found."
            });
        }

        // Honour the source override + hash so a multi-edit
        // run threads each edit against the content produced by the previous one. Without
        // these, the selector re-read the unmodified original and StaleFileHash re-fired.
        var source = intent.SourceContentOverride ?? File.ReadAllText(absolutePath);
        // A blank override hash falls back to hashing the source actually used, so the plan's
        // OriginalHash always describes some text the engine had.
        var originalHash = !string.IsNullOrWhiteSpace(intent.SourceContentHashOverride)
            ? intent.SourceContentHashOverride!
            : _contentHashService.Compute(source);
        var strategies = _selector.SelectStrategies(intent);
        var attempts = new List<PatchStrategyAttempt>(strategies.Count);

        foreach (var strategy in strategies)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Every strategy receives the same unmodified source; a failed attempt leaves nothing
            // behind for the next one to build on.
            var strategyRun = ExecuteStrategy(strategy, intent, source);
            attempts.Add(new PatchStrategyAttempt
            {
                Strategy = strategy,
                Success = strategyRun.Success,
                FailureType = strategyRun.FailureType,
                Message = strategyRun.Success
                    ? "Applied in preview."
                    : strategyRun.FailureMessage ?? "Failed."
            });

            // Failures outside the terminal set only add an attempt record and let the loop move
            // to the next strategy.
            if (!strategyRun.Success)
            {
                // A hard, non-retryable outcome (e.g. a stale-file conflict) must not be
                // masked by falling through to the next strategy. The run-level heal then
                // re-reads the file and supplies a fresh base for a clean retry.
                if (IsTerminalPatchOutcome(strategyRun.FailureType))
                {
                    return Task.FromResult(new PatchPlanResult
                    {
                        Success = false,
                        FailureType = strategyRun.FailureType,
                        FailureMessage = strategyRun.FailureMessage,
                        UserVisibleMessage = strategyRun.UserVisibleMessage,
                        Attempts = attempts
                    });
                }

                continue;
            }

            // The operation is a whole-file replacement: SearchText is the complete source and
            // ReplaceText and Content are the complete proposed text. Reason records only whether
            // the strategy used its search-replace fallback.
            var plan = new PatchPlan
            {
                PatchId = Guid.NewGuid().ToString("N"),
                WorkspaceRoot = intent.WorkspaceRoot,
                TargetPath = intent.TargetPath,
                AbsolutePath = absolutePath,
                OriginalHash = originalHash,
                OriginalContent = source,
                Strategy = strategy,
                Operations = new[]
                {
                    new PatchOperation
                    {
                        // Preview and apply read only Content from the first operation, so this
                        // single entry defines the whole patch.
                        OperationType = PatchOperationType.ReplaceExactBlock,
                        SearchText = source,
                        ReplaceText = strategyRun.ProposedContent,
                        Content = strategyRun.ProposedContent,
                        Reason = strategyRun.UsedSearchReplaceFallback ? "fallback" : "primary"
                    }
                },
                Reason = $"Selected {strategy} strategy.",
                RequiresApproval = intent.RequireApproval,
                IsDeterministic = strategyRun.IsDeterministic
            };

            return Task.FromResult(new PatchPlanResult
            {
                Success = true,
                Plan = plan,
                Attempts = attempts
            });
        }

        // Any success returns inside the loop, so here every attempt failed and this is simply the
        // last one. Each attempt message already defaults to "Failed.", so the generic text below
        // appears only when the selector returned no strategies.
        var lastAttempt = attempts.LastOrDefault(a => !a.Success);
        return Task.FromResult(new PatchPlanResult
        {
            Success = false,
            FailureType = lastAttempt?.FailureType ?? AgentFailureType.PatchPreviewFailed,
            FailureMessage = lastAttempt?.Message ?? "No strategy could produce a valid patch plan.",
            Attempts = attempts
        });
    }

    /// <summary>
    /// Reads only the first operation's Content. Empty proposed content is treated as a failed
    /// preview, so a plan whose new text is the empty string stops here.
    /// </summary>
    public Task<PatchPreviewResult> PreviewAsync(PatchPlan plan, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var proposed = plan.Operations.FirstOrDefault()?.Content ?? string.Empty;
        if (string.IsNullOrEmpty(proposed))
        {
            return Task.FromResult(new PatchPreviewResult
            {
                Success = false,
                PatchId = plan.PatchId,
                TargetPath = plan.TargetPath,
                OriginalHash = plan.OriginalHash,
                FailureType = AgentFailureType.PatchPreviewFailed,
                FailureMessage = "Patch plan contains no preview content."
            });
        }

        // Returned as ProposedHash; ApplyApprovedAsync later compares the approved content against
        // that value when one is supplied.
        var proposedHash = _contentHashService.Compute(proposed);
        var diff = BuildUnifiedDiff(plan.TargetPath, plan.OriginalContent, proposed);

        // PatchValidated is false when the proposal equals the original under ordinal comparison,
        // marking a no-op patch even though Success is true.
        return Task.FromResult(new PatchPreviewResult
        {
            Success = true,
            PatchId = plan.PatchId,
            TargetPath = plan.TargetPath,
            OriginalHash = plan.OriginalHash,
            ProposedHash = proposedHash,
            OriginalContent = plan.OriginalContent,
            ProposedContent = proposed,
            UnifiedDiff = diff,
            Strategy = plan.Strategy,
            FileWritten = false,
            PatchValidated = !string.Equals(plan.OriginalContent, proposed, StringComparison.Ordinal)
        });
    }

    /// <summary>
    /// Checks run in a fixed order: path containment, read, original hash, proposed hash, write
    /// policy, then the write and a read-back. Every rejection before the write sets
    /// WasRejectedBeforeApply; the two read-back failures leave it unset because the file may
    /// already have been changed.
    /// </summary>
    public Task<PatchApplyResult> ApplyApprovedAsync(ApprovedPatch approvedPatch, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var absolutePath = ResolveTargetPath(approvedPatch.WorkspaceRoot, approvedPatch.TargetPath);
        if (absolutePath is null)
        {
            return Task.FromResult(new PatchApplyResult
            {
                Applied = false,
                PatchId = approvedPatch.PatchId,
                FailureType = AgentFailureType.PatchApplyDenied,
                FailureMessage = "Target file for approved patch was not found.",
                WasRejectedBeforeApply = true
            });
        }

        // A missing target reads as the empty string, so its hash equals the OriginalHash of a
        // creation plan, which is also the hash of an empty string.
        var targetExists = File.Exists(absolutePath);
        string currentContent;
        try
        {
            currentContent = targetExists ? File.ReadAllText(absolutePath) : string.Empty;
        }
        // ACCESS-TRUTH: reported as what it is (a permission refusal), not a claim the
        // path doesn't exist — and the target file is deliberately left untouched.
        catch (UnauthorizedAccessException)
        {
            return Task.FromResult(AccessRefused(
                approvedPatch, $"{approvedPatch.TargetPath} could not be read: your account does not have access to it. Nothing was changed."));
        }
        var currentHash = _contentHashService.Compute(currentContent);
        // Missing file with a mismatched hash: the plan was built against content that no longer
        // exists, so this is reported as not found rather than stale. A missing file whose hash
        // matches, as with a creation plan, carries on and is created.
        if (!targetExists &&
            !string.Equals(currentHash, approvedPatch.OriginalHash, StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(new PatchApplyResult
            {
                Applied = false,
                PatchId = approvedPatch.PatchId,
                FailureType = AgentFailureType.PatchApplyDenied,
                FailureMessage = "Target file for approved patch was not found.",
                WasRejectedBeforeApply = true
            });
        }

        // An existing file edited since planning is rejected as StaleFileHash, one of the outcomes
        // PlanAsync also treats as terminal.
        if (!string.Equals(currentHash, approvedPatch.OriginalHash, StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(new PatchApplyResult
            {
                Applied = false,
                PatchId = approvedPatch.PatchId,
                FailureType = AgentFailureType.StaleFileHash,
                FailureMessage = "Target file has changed since preview generation.",
                WasRejectedBeforeApply = true
            });
        }

        // This hash is computed even when the approved patch carries no ProposedHash, because the
        // read-back check below compares against it.
        var proposedHash = _contentHashService.Compute(approvedPatch.ProposedContent ?? string.Empty);
        // A blank ProposedHash skips this comparison entirely; only a present, differing hash
        // rejects the patch.
        if (!string.IsNullOrWhiteSpace(approvedPatch.ProposedHash) &&
            !string.Equals(proposedHash, approvedPatch.ProposedHash, StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(new PatchApplyResult
            {
                Applied = false,
                PatchId = approvedPatch.PatchId,
                FailureType = AgentFailureType.PatchApplyDenied,
                FailureMessage = "Approved patch content hash does not match preview hash.",
                WasRejectedBeforeApply = true
            });
        }

        // Mirror real `patch(1)` behaviour: the file is resolved by path at write time and
        // overwritten in place — points 3/4 of AGENTS "Patch / write semantics" (exact
        // write-target path, overwrite-in-place). Only the pre-write validation above is
        // hard-coded; the write itself is no longer pinned to one filename.
        // DENYLIST-GATE: hostile-project write pass.
        if (!RunWritePolicy.MayWrite(absolutePath, nameof(PatchApplicationEngine), out var denyReason))
        {
            // The policy's own reason becomes the failure message, and the file has not been
            // touched at this point.
            return Task.FromResult(new PatchApplyResult
            {
                Applied = false,
                PatchId = approvedPatch.PatchId,
                FailureType = AgentFailureType.PatchApplyDenied,
                FailureMessage = denyReason,
                WasRejectedBeforeApply = true
            });
        }

        string postWriteHash;
        try
        {
            // Missing parent directories are created so creation plans can target new folders.
            // Directories made here stay in place if the write below fails.
            var parent = Path.GetDirectoryName(absolutePath);
            if (!string.IsNullOrWhiteSpace(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // Null proposed content writes an empty file, which matches the empty-string hash
            // computed above.
            File.WriteAllText(absolutePath, approvedPatch.ProposedContent ?? string.Empty);
        }
        // ACCESS-TRUTH: say *why* the write was refused (read-only vs ACL), not a bare
        // "access denied" — the user asked for the file and the write silently didn't happen.
        catch (UnauthorizedAccessException)
        {
            // The read-only attribute is checked only when the file existed before this call; a
            // new file refused by the system always gets the access-rights message.
            var readOnly = targetExists &&
                File.GetAttributes(absolutePath).HasFlag(FileAttributes.ReadOnly);
            return Task.FromResult(AccessRefused(approvedPatch, readOnly
                ? $"{approvedPatch.TargetPath} is read-only, so it was not changed. Clear its read-only flag and approve the change again."
                : $"{approvedPatch.TargetPath} could not be written: your account does not have write access to it. Nothing was changed."));
        }

        // FILE-TRUTH: confirm the approved proposal actually landed on disk before
        // reporting success. Without this, FilePatchApplyStep's `.Applied = true` assignment
        // could become overstated dishonesty ("Wrote file successfully") for paths like
        // LlmReanchor / SimulatedAgentExecutor that return a draft with zero file I/O, or
        // if the OS write silently failed for a reason UnauthorizedAccessException doesn't
        // cover (encryption flag, file system quirk, etc).
        try
        {
            // Compared with the hash of the approved content computed above, not with the caller's
            // ProposedHash field.
            postWriteHash = _contentHashService.Compute(File.ReadAllText(absolutePath));
        }
        catch (Exception readBackException)
        {
            // Any exception while reading back, not only access errors, is reported as a
            // validation failure rather than a success.
            return Task.FromResult(new PatchApplyResult
            {
                Applied = false,
                PatchId = approvedPatch.PatchId,
                FailureType = AgentFailureType.PatchValidationFailed,
                FailureMessage =
                    $"The patch was written to {approvedPatch.TargetPath} but the file could not be read back to confirm it: {readBackException.Message}"
            });
        }

        if (!string.Equals(postWriteHash, proposedHash, StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(new PatchApplyResult
            {
                Applied = false,
                PatchId = approvedPatch.PatchId,
                FailureType = AgentFailureType.PatchValidationFailed,
                FailureMessage =
                    $"The patch was written to {approvedPatch.TargetPath} but the file on disk does not match the approved content."
            });
        }

        // Success names only the workspace-relative target path that was passed in, not the
        // resolved absolute path.
        return Task.FromResult(new PatchApplyResult
        {
            Applied = true,
            PatchId = approvedPatch.PatchId,
            ChangedFiles = new[] { approvedPatch.TargetPath }
        });
    }

    /// <summary>
    /// Maps each strategy value to its instance. Unknown values yield UnsupportedPatchOperation,
    /// which is not terminal, so PlanAsync records it and tries the next strategy.
    /// </summary>
    private PatchStrategyExecutionResult ExecuteStrategy(PatchStrategy strategy, PatchIntent intent, string source)
    {
        return strategy switch
        {
            PatchStrategy.CSharpAstSymbolPatch => _csharpAst.TryApply(intent, source),
            PatchStrategy.RangeHashPatch => _rangeHash.TryApply(intent, source),
            PatchStrategy.ContextWindowAnchorPatch => _contextWindow.TryApply(intent, source),
            PatchStrategy.ExactSearchReplace => _exactSearchReplace.TryApply(intent, source),
            PatchStrategy.NormalizedSearchReplace => _normalizedSearchReplace.TryApply(intent, source),
            PatchStrategy.TokenAwareFuzzyPatch => _tokenAwareFuzzy.TryApply(intent, source),
            PatchStrategy.LlmReanchor => _llmReanchor.TryApply(intent, source),
            _ => new PatchStrategyExecutionResult
            {
                Success = false,
                Strategy = strategy,
                FailureType = AgentFailureType.UnsupportedPatchOperation,
                FailureMessage = $"Unsupported strategy '{strategy}'."
            }
        };
    }

    /// <summary>
    /// Rooted targets are accepted only when they still fall under the root. For example, root /ws
    /// and target ../etc/x resolve to /etc/x, which does not start with /ws/, so the result is
    /// null.
    /// </summary>
    private static string? ResolveTargetPath(string workspaceRoot, string targetPath)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(targetPath))
        {
            return null;
        }

        var root = Path.GetFullPath(workspaceRoot);
        var candidate = Path.IsPathRooted(targetPath)
            ? Path.GetFullPath(targetPath)
            : Path.GetFullPath(Path.Combine(root, targetPath));

        // The trailing separator keeps a sibling such as /ws2/file from passing as inside /ws.
        var rootWithSeparator = Path.EndsInDirectorySeparator(root)
            ? root
            : root + Path.DirectorySeparatorChar;
        // Comparison ignores case, and a target that resolves to the root itself is also accepted.
        if (!candidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return candidate;
    }

    /// <summary>
    /// Applies only to exactly one legacy edit with a blank Search and a Replace that is not blank;
    /// a whitespace-only Replace does not qualify. The plan is labelled ExactSearchReplace and
    /// deterministic, and no strategy runs.
    /// </summary>
    private bool TryBuildNewFilePlan(PatchIntent intent, string absolutePath, out PatchPlanResult? result)
    {
        result = null;
        if (intent.LegacyEdits is not { Count: 1 })
        {
            return false;
        }

        var edit = intent.LegacyEdits[0];
        if (!string.IsNullOrWhiteSpace(edit.Search) || string.IsNullOrWhiteSpace(edit.Replace))
        {
            return false;
        }

        var originalContent = string.Empty;
        // Hash of the empty string, matching what ApplyApprovedAsync computes for a file that does
        // not exist yet.
        var originalHash = _contentHashService.Compute(originalContent);
        result = new PatchPlanResult
        {
            Success = true,
            Plan = new PatchPlan
            {
                PatchId = Guid.NewGuid().ToString("N"),
                WorkspaceRoot = intent.WorkspaceRoot,
                TargetPath = intent.TargetPath,
                AbsolutePath = absolutePath,
                OriginalHash = originalHash,
                OriginalContent = originalContent,
                Strategy = PatchStrategy.ExactSearchReplace,
                Operations = new[]
                {
                    new PatchOperation
                    {
                        OperationType = PatchOperationType.ReplaceExactBlock,
                        SearchText = string.Empty,
                        ReplaceText = edit.Replace,
                        Content = edit.Replace,
                        Reason = "new-file"
                    }
                },
                Reason = "Prepared new file creation patch.",
                RequiresApproval = intent.RequireApproval,
                IsDeterministic = true
            },
            Attempts = new[]
            {
                new PatchStrategyAttempt
                {
                    Strategy = PatchStrategy.ExactSearchReplace,
                    Success = true,
                    Message = "Prepared new file content."
                }
            }
        };

        return true;
    }

    /// <summary>
    /// Equality is checked on the raw text. Texts that differ only in CRLF versus LF become
    /// identical lines after normalizing, produce no hunks, and return just the two header lines.
    /// </summary>
    internal static string BuildUnifiedDiff(string path, string before, string after)
    {
        if (string.Equals(before, after, StringComparison.Ordinal))
        {
            return string.Empty;
        }

        // Split on LF after normalizing, so a trailing newline yields a final empty element:
        // "a\nb\n" gives ["a", "b", ""].
        var beforeLines = Normalize(before).Split('\n');
        var afterLines = Normalize(after).Split('\n');
        var edits = BuildLineOperations(beforeLines, afterLines);
        var hunks = BuildHunks(edits, contextLines: 3);
        var diff = new System.Text.StringBuilder();

        // Backslashes become forward slashes so headers look the same on every platform.
        diff.AppendLine($"--- a/{path.Replace('\\', '/')}");
        diff.AppendLine($"+++ b/{path.Replace('\\', '/')}");

        foreach (var hunk in hunks)
        {
            // Produces headers such as "@@ -3,7 +3,8 @@"; a side with a count of exactly 1 prints
            // only its start line.
            diff.AppendLine($"@@ {FormatHunkRange('-', hunk.OldStart, hunk.OldCount)} {FormatHunkRange('+', hunk.NewStart, hunk.NewCount)} @@");
            foreach (var operation in hunk.Operations)
            {
                // The default arm is not reached for the three defined kinds.
                var prefix = operation.Kind switch
                {
                    DiffOpKind.Equal => ' ',
                    DiffOpKind.Delete => '-',
                    DiffOpKind.Add => '+',
                    _ => ' '
                };
                diff.Append(prefix).AppendLine(operation.Line);
            }
        }

        return diff.ToString();
    }

    /// <summary>
    /// Groups the diff between two texts into hunks (neighbouring changes folded in, with
    /// <paramref name="contextLines"/> lines of context), but hands each one back as
    /// data instead of diff text — so a preview card can render an *edited* file with the
    /// change itself highlighted, which is what assisted users and Open-in-IDE rely on.
    /// Each region is (1-based start line in the original, original line count, the
    /// original side's lines, the proposed side's lines).
    /// Empty when there is no edit to show.
    /// </summary>
    internal static IReadOnlyList<(int Start, int Count, string Context, string Changed)> ChangedRegions(
        string before, string after, int contextLines = 2)
    {
        // Unlike BuildUnifiedDiff, this compares normalized text, so a change that only touches
        // line endings returns an empty list here.
        if (string.Equals(Normalize(before), Normalize(after), StringComparison.Ordinal))
        {
            return [];
        }

        var edits = BuildLineOperations(Normalize(before).Split('\n'), Normalize(after).Split('\n'));
        // Context keeps the Equal and Delete lines (the original side) and Changed keeps the Equal
        // and Add lines (the proposed side), so both include the surrounding context lines.
        return BuildHunks(edits, contextLines)
            .Select(hunk => (
                Start: hunk.OldStart,
                Count: hunk.OldCount,
                Context: string.Join('\n', hunk.Operations
                    .Where(op => op.Kind != DiffOpKind.Add).Select(op => op.Line)),
                Changed: string.Join('\n', hunk.Operations
                    .Where(op => op.Kind != DiffOpKind.Delete).Select(op => op.Line))))
            .ToList();
    }

    /// <summary>
    /// Example: ('-', 4, 1) gives "-4", while ('+', 4, 0) gives "+4,0" because only a count of 1 is
    /// shortened.
    /// </summary>
    private static string FormatHunkRange(char prefix, int start, int count)
    {
        return count == 1
            ? $"{prefix}{start}"
            : $"{prefix}{start},{count}";
    }

    /// <summary>
    /// Prefix arrays map each operation index to the 1-based old and new line number at which it
    /// starts. For ops [Equal, Delete, Add, Equal], old lines are [1,2,3,3,4] and new lines are
    /// [1,2,2,3,4].
    /// </summary>
    private static IReadOnlyList<DiffHunk> BuildHunks(IReadOnlyList<DiffOp> operations, int contextLines)
    {
        var hunks = new List<DiffHunk>();
        var oldLineByIndex = new int[operations.Count + 1];
        var newLineByIndex = new int[operations.Count + 1];
        oldLineByIndex[0] = 1;
        newLineByIndex[0] = 1;

        for (var i = 0; i < operations.Count; i++)
        {
            oldLineByIndex[i + 1] = oldLineByIndex[i] + (operations[i].Kind != DiffOpKind.Add ? 1 : 0);
            newLineByIndex[i + 1] = newLineByIndex[i] + (operations[i].Kind != DiffOpKind.Delete ? 1 : 0);
        }

        var cursor = 0;
        var previousHunkEnd = 0;
        // Equal operations are skipped until a change is found, which opens a new hunk.
        while (cursor < operations.Count)
        {
            if (operations[cursor].Kind == DiffOpKind.Equal)
            {
                cursor++;
                continue;
            }

            // Leading context is clamped at the first operation or the end of the previous hunk;
            // trailing context comes from the lookahead scan below, so a hunk ends with up to
            // contextLines equal lines after its last change.
            var hunkStart = Math.Max(previousHunkEnd, cursor - contextLines);
            // Changes merge into one hunk when no more than contextLines equal lines separate
            // them. With 3, changes at indexes 5 and 9 give one hunk over 2..12, while changes at
            // 5 and 10 give hunks ending before 9 and starting at 9.
            var lookahead = cursor;
            var lastChange = cursor;

            while (lookahead < operations.Count)
            {
                if (operations[lookahead].Kind != DiffOpKind.Equal)
                {
                    lastChange = lookahead;
                }

                if (lookahead - lastChange > contextLines)
                {
                    break;
                }

                lookahead++;
            }

            // hunkEnd is exclusive, and the trailing equal lines it covers are the next hunk's
            // leading clamp.
            var hunkEnd = Math.Min(operations.Count, lookahead);
            // Taken from the prefix arrays, so a hunk that starts on an Add still reports the
            // correct old-side line.
            var oldStart = oldLineByIndex[hunkStart];
            var newStart = newLineByIndex[hunkStart];
            var selected = new List<DiffOp>();
            var oldCount = 0;
            var newCount = 0;

            for (var i = hunkStart; i < hunkEnd; i++)
            {
                var op = operations[i];
                selected.Add(op);
                if (op.Kind != DiffOpKind.Add)
                {
                    oldCount++;
                }

                if (op.Kind != DiffOpKind.Delete)
                {
                    newCount++;
                }
            }

            hunks.Add(new DiffHunk(oldStart, oldCount, newStart, newCount, selected));
            // The loop resumes at hunkEnd, so no operation lands in two hunks.
            cursor = hunkEnd;
            previousHunkEnd = hunkEnd;
        }

        return hunks;
    }

    /// <summary>
    /// Builds a longest-common-subsequence table where dp[i,j] is the LCS length of the suffixes
    /// starting at i and j. The size limit counts cells: 2000 by 2000 lines is exactly 4,000,000
    /// and stays on this path, while 2001 by 2000 switches to the greedy walk.
    /// </summary>
    private static IReadOnlyList<DiffOp> BuildLineOperations(string[] beforeLines, string[] afterLines)
    {
        var n = beforeLines.Length;
        var m = afterLines.Length;
        // The LCS table below is (n+1)*(m+1) int cells — for two
        // multi-thousand-line files that is ~100M entries and seconds of wall time, which is
        // why large-file edits used to stall (and occasionally reseed the whole-file fallback
        // branch that was corrupting them). Past a sane cell budget, switch to a linear greedy
        // diff whose output is identical in shape (Add/Delete/Equal) — the diff here is
        // display-only; the patch strategies already produced the correct full content.
        if ((long)n * m > 4_000_000)
        {
            return BuildGreedyOperations(beforeLines, afterLines);
        }

        var dp = new int[n + 1, m + 1];

        for (var i = n - 1; i >= 0; i--)
        {
            for (var j = m - 1; j >= 0; j--)
            {
                if (string.Equals(beforeLines[i], afterLines[j], StringComparison.Ordinal))
                {
                    dp[i, j] = dp[i + 1, j + 1] + 1;
                }
                else
                {
                    dp[i, j] = Math.Max(dp[i + 1, j], dp[i, j + 1]);
                }
            }
        }

        var ops = new List<DiffOp>(n + m);
        var a = 0;
        var b = 0;

        while (a < n && b < m)
        {
            if (string.Equals(beforeLines[a], afterLines[b], StringComparison.Ordinal))
            {
                ops.Add(new DiffOp(DiffOpKind.Equal, beforeLines[a]));
                a++;
                b++;
                continue;
            }

            // Ties favour Delete, so in a replaced block the removed lines come before the added
            // ones. For before ["a"] and after ["b"], both neighbours are 0, so the result is
            // Delete a, then Add b.
            if (dp[a + 1, b] >= dp[a, b + 1])
            {
                ops.Add(new DiffOp(DiffOpKind.Delete, beforeLines[a]));
                a++;
            }
            else
            {
                ops.Add(new DiffOp(DiffOpKind.Add, afterLines[b]));
                b++;
            }
        }

        // Whatever is left on either side after the other runs out is emitted as pure deletions or
        // additions.
        while (a < n)
        {
            ops.Add(new DiffOp(DiffOpKind.Delete, beforeLines[a++]));
        }

        while (b < m)
        {
            ops.Add(new DiffOp(DiffOpKind.Add, afterLines[b++]));
        }

        return ops;
    }

    // Linear-time diff for when the LCS table is too big: walk both sides, and at each
    // mismatch look ahead a small `Window` for a resync point before falling back to a
    // replace (delete + add). Cost is O(n * window) — bounded — so a multi-thousand-line file
    // diffs in microseconds instead of hanging the preview for seconds.
    private static IReadOnlyList<DiffOp> BuildGreedyOperations(string[] beforeLines, string[] afterLines)
    {
        // At each mismatch, offsets 1 to 8 are tried in turn, testing skipped old lines before
        // skipped new lines at each offset. For before [x, y, z] and after [z], offset 2 finds z,
        // so x and y are deleted.
        const int Window = 8;
        var ops = new List<DiffOp>(beforeLines.Length + afterLines.Length);
        var a = 0;
        var b = 0;

        while (a < beforeLines.Length && b < afterLines.Length)
        {
            if (string.Equals(beforeLines[a], afterLines[b], StringComparison.Ordinal))
            {
                ops.Add(new DiffOp(DiffOpKind.Equal, beforeLines[a]));
                a++;
                b++;
                continue;
            }

            var resynced = false;
            for (var k = 1; k <= Window; k++)
            {
                if (a + k < beforeLines.Length && string.Equals(beforeLines[a + k], afterLines[b], StringComparison.Ordinal))
                {
                    for (var d = 0; d < k; d++)
                    {
                        ops.Add(new DiffOp(DiffOpKind.Delete, beforeLines[a + d]));
                    }

                    a += k;
                    resynced = true;
                    break;
                }

                if (b + k < afterLines.Length && string.Equals(beforeLines[a], afterLines[b + k], StringComparison.Ordinal))
                {
                    for (var ins = 0; ins < k; ins++)
                    {
                        ops.Add(new DiffOp(DiffOpKind.Add, afterLines[b + ins]));
                    }

                    b += k;
                    resynced = true;
                    break;
                }
            }

            // With no resync inside the window, one old line is replaced by one new line and both
            // cursors advance.
            if (!resynced)
            {
                ops.Add(new DiffOp(DiffOpKind.Delete, beforeLines[a]));
                ops.Add(new DiffOp(DiffOpKind.Add, afterLines[b]));
                a++;
                b++;
            }
        }

        while (a < beforeLines.Length)
        {
            ops.Add(new DiffOp(DiffOpKind.Delete, beforeLines[a++]));
        }

        while (b < afterLines.Length)
        {
            ops.Add(new DiffOp(DiffOpKind.Add, afterLines[b++]));
        }

        return ops;
    }

    /// <summary>
    /// Null becomes empty and only CRLF pairs are converted; a lone CR stays part of the line.
    /// </summary>
    private static string Normalize(string content)
    {
        return (content ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal);
    }

    private readonly record struct DiffOp(DiffOpKind Kind, string Line);
    /// <summary>
    /// Start values are 1-based line numbers; a count covers that side's lines in Operations.
    /// </summary>
    private readonly record struct DiffHunk(
        int OldStart,
        int OldCount,
        int NewStart,
        int NewCount,
        IReadOnlyList<DiffOp> Operations);

    private enum DiffOpKind
    {
        Equal,
        Delete,
        Add
    }

    // ACCESS-TRUTH: the one refusal shape for "the approved patch named a file the account
    // can't write/read" — identical to the other deliberate rejections here except for the
    // host's message, which names the page that's actually off-limits instead of leaking
    // the underlying UnauthorizedAccessException text.
    private static PatchApplyResult AccessRefused(ApprovedPatch approvedPatch, string why) => new()
    {
        Applied = false,
        PatchId = approvedPatch.PatchId,
        FailureType = AgentFailureType.PatchApplyDenied,
        FailureMessage = why,
        WasRejectedBeforeApply = true
    };
}
