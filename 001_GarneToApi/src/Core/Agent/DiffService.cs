/*
 * Turns a list of modify edits for an agent intent into one DiffGenerationResult by trying a chain
 * of specialised strategies before the general anchored patch plan. Generate tries, in order, a
 * scaffold of new files, a cross-file symbol removal, a single new-file create and a plain
 * multi-file search/replace; the first one that returns true supplies the result. Once the removal
 * step claims a request, the multi-file step is skipped even if removal declines. Otherwise a
 * patch plan is built and checked for conflict, fallback, no change, sanity and edit scope, then
 * diffed into hunks, with large changes returned as partial-update content instead of a unified
 * diff. The multi-file and removal steps share BuildUnifiedDiffFromRawLines, which emits one
 * whole-file hunk per file.
 */
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed partial class DiffService : IDiffService
{
    private const int ContextLines = 2;
    /// <summary>
    /// Partial update is chosen when changed lines divided by file lines exceed this ratio. For
    /// example, 50 changed lines in a 100-line file gives 0.5, which is above 0.45, so the result
    /// carries replacement content instead of a diff.
    /// </summary>
    private const double PartialUpdateChangeRatioThreshold = 0.45;
    /// <summary>
    /// A unified diff longer than this many lines also triggers partial update, even when the
    /// change ratio stays under the threshold.
    /// </summary>
    private const int PartialUpdateMaxDiffLines = 240;
    private readonly IAnchorModificationEngine _anchorModificationEngine;
    private readonly IEditScopeValidator _editScopeValidator;
    private readonly IMethodCatalogService _methodCatalogService;
    private readonly Repository.IRepositoryIndexService _repositoryIndexService;
    private readonly ILogger<DiffService> _logger;

    public DiffService(
        IAnchorModificationEngine anchorModificationEngine,
        IEditScopeValidator editScopeValidator,
        IMethodCatalogService methodCatalogService,
        Repository.IRepositoryIndexService repositoryIndexService,
        ILogger<DiffService> logger)
    {
        // A null logger is replaced with NullLogger so the log calls throughout the class need no
        // null checks; the other dependencies are stored as given, with no null check.
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<DiffService>.Instance;
        _anchorModificationEngine = anchorModificationEngine;
        _editScopeValidator = editScopeValidator;
        _methodCatalogService = methodCatalogService;
        _repositoryIndexService = repositoryIndexService;
        _logger.LogInformation("DiffService constructor called");
    }

    /// <summary>
    /// Throws InvalidOperationException when edits are null or empty, or when edit scope validation
    /// fails; every other outcome is reported through the returned result's flags.
    /// </summary>
    public DiffGenerationResult Generate(
        AgentIntent intent,
        IReadOnlyList<ModifyEdit> edits)
    {
        // This log runs before the null check below, so it has to tolerate a null edit list and a
        // null target path.
        _logger.LogInformation(
            "DiffService.Generate called for {TargetPath}, edits count: {EditsCount}",
            intent.TargetPath ?? "<none>",
            edits?.Count ?? 0);

        if (edits is null || edits.Count == 0)
        {
            _logger.LogWarning("DiffService.Generate: No edits provided");
            throw new InvalidOperationException("Modify result must include edits.");
        }

        // Scaffold runs first, so a scaffold intent never reaches the removal, new-file or
        // multi-file steps, even when its edits span several files.
        if (TryBuildScaffoldDiffResult(
                intent: intent,
                edits: edits,
                result: out var scaffoldResult))
        {
            return scaffoldResult;
        }

        // claimed comes back true once the objective names a symbol and the edits span more than
        // one file, whether or not a result was built.
        if (TryBuildResolvedRemovalDiffResult(
                intent: intent,
                edits: edits,
                result: out var resolvedRemovalResult,
                claimed: out var resolvedRemovalClaimed))
        {
            return resolvedRemovalResult;
        }

        if (TryBuildNewFileDiffResult(
                intent: intent,
                edits: edits,
                result: out var newFileDiffResult))
        {
            return newFileDiffResult;
        }

        // A claimed but declined removal skips the multi-file step and falls through to the
        // single-file patch plan below.
        if (!resolvedRemovalClaimed
            && TryBuildMultiFileDiffResult(
                intent: intent,
                edits: edits,
                result: out var multiFileDiffResult))
        {
            return multiFileDiffResult;
        }

        var patchPlanBuild = BuildPatchPlan(
            intent: intent,
            edits: edits);
        // Conflict is checked before the fallback and no-change flags, so it wins when a plan
        // build reports more than one of them.
        if (patchPlanBuild.Conflict is not null)
        {
            _logger.LogInformation("DiffService.Generate: Conflict detected, returning conflict result");
            return CreateConflictResult(
                patchPlanBuild.SourceSection,
                patchPlanBuild.FileLineCount,
                patchPlanBuild.Conflict);
        }

        if (patchPlanBuild.FallbackRequired)
        {
            _logger.LogInformation("DiffService.Generate: Fallback required, returning fallback result");
            // A fallback result carries no diff and zero line counts, but keeps the anchor
            // strategy, confidence and file length so a caller can report where matching stopped.
            return new DiffGenerationResult(
                UnifiedDiff: null,
                SourceSection: patchPlanBuild.SourceSection,
                UsedFullSectionFallback: false,
                HunkCount: 0,
                NoChangesDetected: false,
                IsPartialUpdate: false,
                PartialUpdateContent: null,
                FallbackRequired: true,
                FallbackReason: patchPlanBuild.FallbackReason,
                ExactAnchorMatch: false,
                AnchorStrategy: patchPlanBuild.AnchorStrategy,
                AnchorConfidence: patchPlanBuild.AnchorConfidence,
                OriginalLineCount: 0,
                UpdatedLineCount: 0,
                DiffLineCount: 0,
                ChangedNewLineCount: 0,
                ChangedOldLineCount: 0,
                FileLineCount: patchPlanBuild.FileLineCount,
                HasStructureMismatch: false,
                HasDuplicatedBlocks: false,
                TargetMemberName: null,
                Conflict: null);
        }

        if (patchPlanBuild.NoChangesDetected)
        {
            _logger.LogInformation("DiffService.Generate: No changes detected, returning no-change result");
            return CreateNoChangeResult(
                sourceSection: patchPlanBuild.SourceSection,
                fileLineCount: patchPlanBuild.FileLineCount,
                targetStrategy: patchPlanBuild.AnchorStrategy,
                targetConfidence: patchPlanBuild.AnchorConfidence,
                reason: patchPlanBuild.NoChangesReason ?? "No changes were required inside the provided boundary.");
        }

        // The null-forgiving operator relies on the three exits above; the plan is only read when
        // no conflict, fallback or no-change flag was set.
        var patchPlan = patchPlanBuild.PatchPlan!;
        ValidatePatchPlanSanity(patchPlan);
        // This is a second no-change exit: the plan may not report "no changes", yet its updated
        // target lines can still equal the originals.
        if (LinesEqual(
                patchPlan.OriginalTargetLines,
                patchPlan.UpdatedTargetLines))
        {
            _logger.LogInformation("DiffService.Generate: Lines equal, returning no-change result");
            return CreateNoChangeResult(
                sourceSection: patchPlan.SourceSection,
                fileLineCount: patchPlan.FileLines.Count,
                targetStrategy: patchPlan.Target.Strategy,
                targetConfidence: patchPlan.Target.Confidence,
                reason: "No changes were required inside the provided boundary.");
        }

        // Both risk checks are only reported in the result; neither stops diff generation.
        var structureMismatchRisk = DetectStructureMismatch(patchPlan);
        var duplicateBlockRisk = HasSuspiciousDuplicateBlocks(
            patchPlan.UpdatedTargetLines,
            patchPlan.OriginalTargetLines);
        // Applied edits are grouped by anchor so each group's allowed line range can be resolved;
        // the validator then compares the full before and after file display lines against those
        // ranges.
        var appliedEditsByAnchor = GroupAppliedEditsByAnchor(
            patchPlan.TargetPath,
            patchPlan.AppliedEdits);
        var allowedScopeRanges = ResolveAllowedScopeRanges(
            patchPlan: patchPlan,
            groupedAppliedEdits: appliedEditsByAnchor);
        var scopeValidation = _editScopeValidator.Validate(new EditScopeValidationRequest(
            patchPlan.TargetPath,
            patchPlan.FileBaseLine,
            patchPlan.FileLines.Select(line => line.Display).ToArray(),
            patchPlan.UpdatedFileLines.Select(line => line.Display).ToArray(),
            allowedScopeRanges,
            patchPlan.AllowsWholeFileRewrite));
        // Any scope issue throws instead of returning a result, with every issue joined by "; "
        // into one message.
        if (!scopeValidation.IsValid)
        {
            throw new InvalidOperationException(
                $"Modify edit scope validation failed: {string.Join("; ", scopeValidation.Issues)}");
        }

        // Operations cover the whole file, offset by FileBaseLine, so hunk line numbers match the
        // real file and not just the target section.
        var operations = BuildOperations(
            patchPlan.FileLines,
            patchPlan.UpdatedFileLines,
            patchPlan.FileBaseLine);
        var diffHunks = BuildSnapshotHunks(operations);
        // This is a third no-change exit, for when the line operations yield no hunk even though
        // the target lines differ.
        if (diffHunks.Count == 0)
        {
            return CreateNoChangeResult(
                sourceSection: patchPlan.SourceSection,
                fileLineCount: patchPlan.FileLines.Count,
                targetStrategy: patchPlan.Target.Strategy,
                targetConfidence: patchPlan.Target.Confidence,
                reason: "No changes were required inside the provided boundary.");
        }

        var deletionCount = operations.Count(operation => operation.Kind == DiffOperationKind.Delete);
        var insertionCount = operations.Count(operation => operation.Kind == DiffOperationKind.Insert);
        var unifiedDiff = BuildUnifiedDiff(patchPlan.TargetPath, diffHunks);
        var diffLineCount = CountLines(unifiedDiff);
        var fileLineCount = patchPlan.FileLines.Count;
        // The larger of deletions and insertions is used, so replacing 10 lines with 10 lines
        // counts as 10 changed lines, not 20.
        var changedLineCount = Math.Max(deletionCount, insertionCount);
        // Math.Max(1, …) keeps an empty file from dividing by zero. Example: 95 deletions and 80
        // insertions in a 200-line file give 95 / 200 = 0.475, which is above 0.45, so partial
        // update is used.
        var changeRatio = changedLineCount / (double)Math.Max(1, fileLineCount);
        // A plan that allows a whole-file rewrite never uses partial update, however large the
        // change.
        var usePartialUpdate = !patchPlan.AllowsWholeFileRewrite
                               && (changeRatio > PartialUpdateChangeRatioThreshold
                                   || diffLineCount > PartialUpdateMaxDiffLines);

        _logger.LogInformation(
            "Generated deterministic patch for {TargetPath}. original_lines={OriginalLines} updated_lines={UpdatedLines} diff_lines={DiffLines} target_member={TargetMember} partial_update={IsPartialUpdate} changed_lines={ChangedLines} validated_scopes={ValidatedScopes}",
            patchPlan.TargetPath,
            patchPlan.OriginalTargetLines.Count,
            patchPlan.UpdatedTargetLines.Count,
            diffLineCount,
            patchPlan.Target.MemberName ?? "<none>",
            usePartialUpdate,
            scopeValidation.ChangedLineCount,
            scopeValidation.ValidatedScopeCount);

        // Under partial update, UnifiedDiff is null and HunkCount and DiffLineCount are 0; the
        // updated target lines are joined into PartialUpdateContent, and insertion and deletion
        // counts are still reported.
        return new DiffGenerationResult(
            UnifiedDiff: usePartialUpdate ? null : unifiedDiff,
            SourceSection: patchPlan.SourceSection,
            UsedFullSectionFallback: false,
            HunkCount: usePartialUpdate ? 0 : diffHunks.Count,
            NoChangesDetected: false,
            IsPartialUpdate: usePartialUpdate,
            PartialUpdateContent: usePartialUpdate ? JoinLines(patchPlan.UpdatedTargetLines) : null,
            FallbackRequired: false,
            FallbackReason: null,
            ExactAnchorMatch: patchPlan.Target.ExactMatch,
            AnchorStrategy: patchPlan.Target.Strategy,
            AnchorConfidence: patchPlan.Target.Confidence,
            OriginalLineCount: patchPlan.OriginalTargetLines.Count,
            UpdatedLineCount: patchPlan.UpdatedTargetLines.Count,
            DiffLineCount: usePartialUpdate ? 0 : diffLineCount,
            ChangedNewLineCount: insertionCount,
            ChangedOldLineCount: deletionCount,
            FileLineCount: fileLineCount,
            HasStructureMismatch: structureMismatchRisk,
            HasDuplicatedBlocks: duplicateBlockRisk,
            TargetMemberName: patchPlan.Target.MemberName,
            Conflict: null);
    }

    private bool TryBuildMultiFileDiffResult(
        AgentIntent intent,
        IReadOnlyList<ModifyEdit> edits,
        out DiffGenerationResult? result)
    {
        // Multi-file mutation. When the edit set touches more than one distinct
        // file, every per-file diff is built in this one pass: each edit must match
        // as one exact, unique `search` occurrence inside its own file, is replaced
        // by its own `replace`, and the whole file is diffed against its pre-patch
        // snapshot. The per-file diffs are bundled into one result.
        //
        // Everything else declines (result == null):
        //   - single-file edit sets keep the anchored patch-plan flow;
        //   - a `search` block that is absent or ambiguous in its own file;
        //   - a file that cannot be read.
        result = null;

        // Edits without a path or with an empty search are dropped. The rest are grouped by
        // normalized path case-insensitively, so "Src/A.cs" and "src/a.cs" share one group, and
        // NormalizePath is assumed not to return null for a non-blank path.
        var editsByResolvedPath = edits
            .Where(edit => !string.IsNullOrWhiteSpace(edit.TargetPath)
                           && !string.IsNullOrEmpty(edit.Search))
            .GroupBy(edit => NormalizePath(edit.TargetPath)!, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Zero or one file leaves the request to the single-file patch plan.
        if (editsByResolvedPath.Length <= 1)
        {
            return false;
        }

        // The bundle concatenates the per-file diffs, one after another.
        var bundle = new System.Text.StringBuilder();
        var filesBuilt = 0;

        foreach (var fileGroup in editsByResolvedPath)
        {
            // One unreadable file declines the whole set; no partial bundle is returned.
            if (!TryReadLiveFileContent(fileGroup.Key, out var currentText, out var readFailure))
            {
                _logger.LogInformation(
                    "DiffService.Generate: multi-file diff declined, {TargetPath} could not be read. {Reason}",
                    fileGroup.Key,
                    readFailure);
                return false;
            }

            // Sequential composition within a file: edit N matches against the
            // output of edit N-1.
            var updatedText = currentText;
            foreach (var edit in fileGroup)
            {
                // Search and replace get the same line-ending normalization before matching, so an
                // edit written with other line endings can still be matched.
                var search = ModifyEditContentPolicy.NormalizeLineEndings(edit.Search);
                var replace = ModifyEditContentPolicy.NormalizeLineEndings(edit.Replace ?? string.Empty);
                var occurrences = CountOccurrences(updatedText, search);
                // Exactly one match is required; a missing or repeated search block declines the
                // whole multi-file result, not just this file.
                if (occurrences != 1)
                {
                    _logger.LogInformation(
                        "DiffService.Generate: multi-file diff declined, search block occurs {Occurrences} time(s) in {TargetPath}.",
                        occurrences,
                        fileGroup.Key);
                    return false;
                }

                // Replace would change every occurrence, but the count check above guarantees
                // there is only one.
                updatedText = updatedText.Replace(search, replace, StringComparison.Ordinal);
            }

            var fileDiff = BuildUnifiedDiffFromRawLines(
                fileGroup.Key,
                currentText,
                updatedText);
            if (string.IsNullOrWhiteSpace(fileDiff))
            {
                // Nothing changed in this file: nothing to stage for it.
                continue;
            }

            // Each changed file adds one hunk, which is why HunkCount below is the number of files
            // built.
            bundle.AppendLine(fileDiff);
            filesBuilt++;
        }

        if (filesBuilt == 0)
        {
            _logger.LogInformation(
                "DiffService.Generate: multi-file diff declined, every file was unchanged after applying the edits.");
            return false;
        }

        _logger.LogInformation(
            "DiffService.Generate: multi-file diff built across {FileCount} file(s). files={Files}",
            filesBuilt,
            string.Join(", ", editsByResolvedPath.Select(group => group.Key)));

        // The section path comes from the intent's target path or, failing that, the first file
        // group. EndLine 0, empty content and zero line counts mark it as a placeholder section,
        // not a real range.
        result = new DiffGenerationResult(
            UnifiedDiff: bundle.ToString(),
            SourceSection: new CodeContextSection
            {
                Path = NormalizePath(intent.TargetPath) ?? editsByResolvedPath[0].Key,
                Purpose = "multi_file_change",
                StartLine = 1,
                EndLine = 0,
                Content = string.Empty,
                Members = Array.Empty<CodeContextMember>()
            },
            UsedFullSectionFallback: false,
            HunkCount: filesBuilt,
            NoChangesDetected: false,
            IsPartialUpdate: false,
            PartialUpdateContent: null,
            FallbackRequired: false,
            FallbackReason: null,
            ExactAnchorMatch: true,
            AnchorStrategy: "multi-file-edit-anchored",
            AnchorConfidence: 1.0,
            OriginalLineCount: 0,
            UpdatedLineCount: 0,
            DiffLineCount: CountLines(bundle.ToString()),
            ChangedNewLineCount: 0,
            ChangedOldLineCount: 0,
            FileLineCount: 0,
            HasStructureMismatch: false,
            HasDuplicatedBlocks: false,
            TargetMemberName: null,
            Conflict: null);
        return true;
    }

    /// <summary>
    /// Unlike the multi-file step, this one skips edits whose search is missing, but still requires
    /// each present search to be unique and at least one file to show the symbol removed.
    /// </summary>
    private bool TryBuildResolvedRemovalDiffResult(
        AgentIntent intent,
        IReadOnlyList<ModifyEdit> edits,
        out DiffGenerationResult? result,
        out bool claimed)
    {
        // Resolves a removal only when the objective names a single symbol to
        // remove and the edits span more than one file. The result must show the
        // symbol actually removed; anything else declines.
        result = null;
        claimed = false;
        // A null result means the objective names no single symbol to remove, so this step
        // declines without claiming the request.
        var removedSymbol = Patching.Planning.SymbolRemovalIntent.Resolve(intent.Objective);
        if (removedSymbol is null)
        {
            return false;
        }

        var editsByResolvedPath = edits
            .Where(edit => !string.IsNullOrWhiteSpace(edit.TargetPath)
                           && !string.IsNullOrEmpty(edit.Search))
            .GroupBy(edit => NormalizePath(edit.TargetPath)!, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (editsByResolvedPath.Length <= 1)
        {
            // Cross-file only.
            _logger.LogInformation(
                "DiffService.Generate: removal diff not used, {FileCount} file(s) in the edit set.",
                editsByResolvedPath.Length);
            return false;
        }

        // From here this step owns the request: the multi-file step is not tried
        // even if this one declines.
        claimed = true;
        // removedLines totals the net shrink across files, and anyOccurrenceLeft records whether
        // at least one file passed the WasRemoved check.
        var bundle = new System.Text.StringBuilder();
        var filesBuilt = 0;
        var removedLines = 0;
        var anyOccurrenceLeft = false;
        foreach (var fileGroup in editsByResolvedPath)
        {
            if (!TryReadLiveFileContent(fileGroup.Key, out var currentText, out var readFailure))
            {
                _logger.LogInformation(
                    "DiffService.Generate: removal diff declined, {TargetPath} could not be read. {Reason}",
                    fileGroup.Key,
                    readFailure);
                return false;
            }

            var updatedText = currentText;
            foreach (var edit in fileGroup)
            {
                var search = ModifyEditContentPolicy.NormalizeLineEndings(edit.Search);
                var replace = ModifyEditContentPolicy.NormalizeLineEndings(edit.Replace ?? string.Empty);
                var occurrences = CountOccurrences(updatedText, search);
                // A missing search is skipped here, while the multi-file step would decline on it;
                // this lets overlapping edits in one set still produce a result.
                if (occurrences == 0)
                {
                    // Not here: either an earlier edit in this set already rewrote
                    // the text, or the search was imprecise. Skip it; the check
                    // below still has to show the symbol's removal.
                    _logger.LogInformation(
                        "DiffService.Generate: removal diff skipped an edit whose search is not present in {TargetPath} (already applied, or imprecise).",
                        fileGroup.Key);
                    continue;
                }

                // A search that matches more than once cannot be placed, so the whole claimed
                // removal declines.
                if (occurrences > 1)
                {
                    _logger.LogInformation(
                        "DiffService.Generate: removal diff declined, search block is ambiguous — {Occurrences} occurrences in {TargetPath}.",
                        occurrences,
                        fileGroup.Key);
                    return false;
                }

                updatedText = updatedText.Replace(search, replace, StringComparison.Ordinal);
            }

            // Whether the named symbol was removed from this file.
            if (Patching.Planning.SymbolRemovalIntent.WasRemoved(
                    removedSymbol, currentText, updatedText))
            {
                // This is set when WasRemoved reports success for this file; one such file is
                // enough to pass the check after the loop, and it is evaluated before the
                // unchanged-file skip below.
                anyOccurrenceLeft = true;
            }

            var fileDiff = BuildUnifiedDiffFromRawLines(
                fileGroup.Key,
                currentText,
                updatedText);
            if (string.IsNullOrWhiteSpace(fileDiff))
            {
                // A file whose text is unchanged adds no diff, but its WasRemoved check above
                // still counts.
                continue;
            }

            bundle.AppendLine(fileDiff);
            filesBuilt++;
            // The net shrink per file is floored at zero. A 120-line file cut to 112 adds 8, and a
            // file that grew adds 0.
            removedLines += Math.Max(0, CountLines(currentText) - CountLines(updatedText));
        }

        if (filesBuilt == 0)
        {
            _logger.LogInformation(
                "DiffService.Generate: removal diff declined, every file was unchanged after applying the edits.");
            return false;
        }

        // A result is accepted only when at least one file changed and at least one file passed
        // the WasRemoved check.
        if (!anyOccurrenceLeft)
        {
            // The symbol was removed from no file: the edits changed other things.
            _logger.LogInformation(
                "DiffService.Generate: removal diff declined, '{Symbol}' still present everywhere it was — the edits changed other things instead.",
                removedSymbol);
            return false;
        }

        _logger.LogInformation(
            "DiffService.Generate: resolved-removal diff built across {FileCount} file(s), {RemovedLines} line(s) removed. files={Files}",
            filesBuilt,
            removedLines,
            string.Join(", ", editsByResolvedPath.Select(group => group.Key)));
        // ChangedOldLineCount carries the net removed-line total; the other line counts stay 0, as
        // in the multi-file result.
        result = new DiffGenerationResult(
            UnifiedDiff: bundle.ToString(),
            SourceSection: new CodeContextSection
            {
                Path = NormalizePath(intent.TargetPath) ?? editsByResolvedPath[0].Key,
                Purpose = "resolved_removal",
                StartLine = 1,
                EndLine = 0,
                Content = string.Empty,
                Members = Array.Empty<CodeContextMember>()
            },
            UsedFullSectionFallback: false,
            HunkCount: filesBuilt,
            NoChangesDetected: false,
            IsPartialUpdate: false,
            PartialUpdateContent: null,
            FallbackRequired: false,
            FallbackReason: null,
            ExactAnchorMatch: true,
            AnchorStrategy: "resolved-declaration",
            AnchorConfidence: 1.0,
            OriginalLineCount: 0,
            UpdatedLineCount: 0,
            DiffLineCount: CountLines(bundle.ToString()),
            ChangedNewLineCount: 0,
            ChangedOldLineCount: removedLines,
            FileLineCount: 0,
            HasStructureMismatch: false,
            HasDuplicatedBlocks: false,
            TargetMemberName: null,
            Conflict: null);
        return true;
    }

    /// <summary>
    /// Occurrences of <paramref name="needle"/> in <paramref name="haystack"/>, counted
    /// without overlapping self-matches.
    /// </summary>
    private static int CountOccurrences(string haystack, string needle)
    {
        // An empty needle returns 0, which callers treat as "not found". Without this guard, the
        // loop would never end, because IndexOf with an empty string matches at its start index
        // and the index would not advance.
        if (string.IsNullOrEmpty(needle))
        {
            return 0;
        }

        var occurrences = 0;
        // Each search resumes after the end of the previous match, so "aaaa" with needle "aa"
        // counts 2, not 3.
        for (var index = haystack.IndexOf(needle, StringComparison.Ordinal);
             index >= 0;
             index = haystack.IndexOf(needle, index + needle.Length, StringComparison.Ordinal))
        {
            occurrences++;
        }

        return occurrences;
    }

    /// <summary>
    /// Only the intent's envelope kind decides whether this step applies; edit search blocks are
    /// ignored, and the replace text is taken as the whole new file.
    /// </summary>
    private bool TryBuildScaffoldDiffResult(
        AgentIntent intent,
        IReadOnlyList<ModifyEdit> edits,
        out DiffGenerationResult? result)
    {
        // Scaffold step: a scaffold intent may declare several new files. The
        // content of every edit with a path and a replacement becomes a new-file
        // diff (the last edit per path wins), and all of them are merged into one
        // multi-file unified diff.
        result = null;
        // A missing envelope yields a null kind, which is passed to the classifier as is.
        var envelopeKind = intent.CanonicalEnvelope?.Intent.Kind;
        if (!CanonicalIntentClassifier.IsScaffoldIntentKind(envelopeKind))
        {
            return false;
        }

        (string Path, string Content)[] scaffoldedFiles;
        // Edits need a path and a non-null replace, and an empty replace is allowed. GroupBy keeps
        // first-appearance order, and Last picks the final edit per path, so two edits for "a.cs"
        // keep the second one's content.
        scaffoldedFiles = edits
            .Where(edit => !string.IsNullOrWhiteSpace(edit.TargetPath) && edit.Replace is not null)
            .Select(edit => (Path: NormalizePath(edit.TargetPath), Content: edit.Replace!))
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Path))
            .GroupBy(pair => pair.Path!, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .ToArray();

        // No usable file means this is not treated as a scaffold, and the removal and later steps
        // are tried.
        if (scaffoldedFiles.Length == 0)
        {
            return false;
        }

        var bundle = new System.Text.StringBuilder();
        var additions = 0;
        foreach (var (normalizedPath, content) in scaffoldedFiles)
        {
            bundle.AppendLine(BuildNewFileUnifiedDiff(normalizedPath, content));
            // additions sums the line counts of every new file's content, so it serves as both
            // UpdatedLineCount and ChangedNewLineCount.
            additions += CountLines(content);
        }

        var unifiedDiff = bundle.ToString();
        // The first path is the first distinct path in edit order, because the grouping keeps
        // first-appearance order.
        var firstPath = scaffoldedFiles[0].Path;

        _logger.LogInformation(
            "DiffService.Generate: scaffold diff built for {FileCount} new file(s). files={Files}",
            scaffoldedFiles.Length,
            string.Join(", ", scaffoldedFiles.Select(pair => pair.Path)));

        // AppliedEditCount is the number of scaffolded files.
        var scaffoldSourceSection = new CodeContextSection
        {
            Path = firstPath,
            Purpose = "new_file",
            StartLine = 1,
            EndLine = 0,
            Content = string.Empty,
            Members = Array.Empty<CodeContextMember>()
        };

        result = new DiffGenerationResult(
            UnifiedDiff: unifiedDiff,
            SourceSection: scaffoldSourceSection,
            UsedFullSectionFallback: false,
            HunkCount: scaffoldedFiles.Length,
            NoChangesDetected: false,
            IsPartialUpdate: false,
            PartialUpdateContent: null,
            FallbackRequired: false,
            FallbackReason: null,
            ExactAnchorMatch: true,
            AnchorStrategy: "scaffold",
            AnchorConfidence: 1,
            OriginalLineCount: 0,
            UpdatedLineCount: additions,
            DiffLineCount: CountLines(unifiedDiff),
            ChangedNewLineCount: additions,
            ChangedOldLineCount: 0,
            FileLineCount: 0,
            HasStructureMismatch: false,
            HasDuplicatedBlocks: false,
            TargetMemberName: null,
            Conflict: null);
        return true;
    }

    private bool TryBuildNewFileDiffResult(
        AgentIntent intent,
        IReadOnlyList<ModifyEdit> edits,
        out DiffGenerationResult? result)
    {
        // Deterministic create probe: when IsNewFileCreateRequest confirms the
        // request creates a new file at a path with given content, this builds the
        // unified diff from empty for it.
        result = null;
        // The probe also supplies the normalized path and the full content of the new file.
        if (!IsNewFileCreateRequest(intent, edits, out var normalizedPath, out var newFileContent))
        {
            return false;
        }

        var sourceSection = new CodeContextSection
        {
            Path = normalizedPath,
            Purpose = "new_file",
            StartLine = 1,
            EndLine = 0,
            Content = string.Empty,
            Members = Array.Empty<CodeContextMember>()
        };
        // The whole content becomes added lines against an empty original, in a single hunk.
        var unifiedDiff = BuildNewFileUnifiedDiff(normalizedPath, newFileContent);
        var addedLines = CountLines(newFileContent);

        // FileLineCount is the pre-patch file length (0 for a never-existing file).
        result = new DiffGenerationResult(
            UnifiedDiff: unifiedDiff,
            SourceSection: sourceSection,
            UsedFullSectionFallback: false,
            HunkCount: 1,
            NoChangesDetected: false,
            IsPartialUpdate: false,
            PartialUpdateContent: null,
            FallbackRequired: false,
            FallbackReason: null,
            ExactAnchorMatch: true,
            AnchorStrategy: "new-file",
            AnchorConfidence: 1,
            OriginalLineCount: 0,
            UpdatedLineCount: addedLines,
            DiffLineCount: CountLines(unifiedDiff),
            ChangedNewLineCount: addedLines,
            ChangedOldLineCount: 0,
            FileLineCount: 0,
            HasStructureMismatch: false,
            HasDuplicatedBlocks: false,
            TargetMemberName: null,
            Conflict: null);
        return true;
    }

    /// <summary>
    /// Builds a unified-diff payload (<c>--- a/&lt;path&gt;</c> / <c>+++ b/&lt;path&gt;</c>, then a
    /// single <c>@@</c> hunk with one contiguous <c>-line</c> block followed by one contiguous
    /// <c>+line</c> block) from a raw <paramref name="before"/>/<paramref name="after"/> pair.
    /// Returns <see cref="string.Empty"/> when the two are identical.
    /// </summary>
    internal static string BuildUnifiedDiffFromRawLines(string targetPath, string before, string after)
    {
        // Identical text returns an empty string, which callers read as "this file did not change"
        // and skip.
        if (string.Equals(before, after, StringComparison.Ordinal))
            return string.Empty;

        // Both sides go through the same split, so CRLF and LF text compare line for line.
        var beforeLines = SplitDiffBodyLines(before);
        var afterLines = SplitDiffBodyLines(after);

        var diff = new System.Text.StringBuilder();
        diff.Append("--- a/").Append(targetPath).Append('\n');
        diff.Append("+++ b/").Append(targetPath).Append('\n');
        diff.Append("@@ -1,").Append(beforeLines.Length).Append(" +1,").Append(afterLines.Length).AppendLine(" @@");
        // Every old line is removed and every new line is added, unchanged ones included, so
        // applying the hunk replaces the whole file body.
        foreach (var line in beforeLines)
            diff.Append('-').AppendLine(line);
        foreach (var line in afterLines)
            diff.Append('+').AppendLine(line);
        return diff.ToString();
    }

    private static string[] SplitDiffBodyLines(string content)
    {
        // Empty or null content gives no lines, so a missing side produces a ",0" range in the
        // hunk header.
        if (string.IsNullOrEmpty(content))
            return Array.Empty<string>();

        var lines = content.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        // A single trailing newline does not produce a phantom empty line: "a\nb\n" and "a\nb"
        // both give ["a", "b"], while "\n" alone gives one empty line.
        return lines.Length > 1 && lines[^1].Length == 0 ? lines[..^1] : lines;
    }
}
