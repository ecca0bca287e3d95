/*
 * Helpers for a diff service: they find the part of a file that a modify intent targets, check a
 * proposed patch plan against that part, and turn line differences into unified diff hunks. A
 * target is found either by matching a known member name in the intent text or by a text search
 * for a single call-shaped definition whose body is found by counting braces. Patch plans are
 * checked by ValidatePatchPlanSanity, which runs BuildOperations to measure how much the patch
 * changes, and by structure and duplicate-block checks. BuildOperations produces an ordered list
 * of Equal, Insert and Delete operations, which BuildSnapshotHunks groups into hunks with up to
 * two context lines on each side. All methods are static and share no state.
 */
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed partial class DiffService : IDiffService
{
    private static void ValidateExactAnchor(IReadOnlyList<ComparableLine> fileLines, int fileBaseLine, int startLine, int endLine, string sourceContent)
    {
        // fileLines is a window whose first entry is file line fileBaseLine, so a 1-based line
        // maps to index line minus fileBaseLine. For example, with base 10 and section 12-14, the
        // offset is 2 and the length is 3, and the anchor must have exactly 3 lines equal to
        // fileLines[2..4].
        var anchorLines = CreateComparableLines(sourceContent);
        var sectionOffset = startLine - fileBaseLine;
        var sectionLength = endLine - startLine + 1;

        // One check covers a section before the window, a section past its end, and an anchor
        // whose line count differs from the section, so the loop below never indexes out of range.
        if (sectionOffset < 0 || sectionLength < 0 || sectionOffset + sectionLength > fileLines.Count || anchorLines.Count != sectionLength)
        {
            throw new InvalidOperationException(
                "Modify source block could not be anchored to the current file content " +
                $"(section lines {startLine}-{endLine} = {sectionLength} line(s), but its content has " +
                $"{anchorLines.Count}; file has {fileLines.Count} line(s) from line {fileBaseLine}).");
        }

        for (var index = 0; index < anchorLines.Count; index++)
        {
            // Lines are compared by their Comparable form, ordinally, with no search for a shifted
            // position. Any differing line rejects the whole block.
            if (!string.Equals(fileLines[sectionOffset + index].Comparable, anchorLines[index].Comparable, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Modify source block does not exactly match the current file content.");
            }
        }
    }

    private static ResolvedMember? ResolveTargetMember(
        AgentIntent intent,
        IReadOnlyList<CodeContextMember> members)
    {
        // With no members there is nothing to choose, and the caller is left to use another
        // strategy.
        if (members.Count == 0)
        {
            return null;
        }

        var searchableText = BuildSearchableIntentText(intent);
        // A member counts only if its name appears as a whole word in the intent text. The
        // `!.Value` dereferences require every member to carry both line numbers. Distinct uses
        // ResolvedMember's default equality.
        var matched = members
            .Where(member => ContainsWholeWord(searchableText, member.Name))
            .Select(member => new ResolvedMember(member.Name, member.Kind, member.StartLine!.Value, member.EndLine!.Value))
            .Distinct()
            .ToArray();

        if (matched.Length == 1)
        {
            return matched[0];
        }

        // When no name matched but the file has just one member, that member is taken as the
        // target anyway.
        if (matched.Length == 0 && members.Count == 1)
        {
            var only = members[0];
            return new ResolvedMember(only.Name, only.Kind, only.StartLine!.Value, only.EndLine!.Value);
        }

        // Several matches are ambiguous, and no match among several members gives no basis to
        // choose, so both return null.
        return null;
    }

    private static PatchTarget? TryResolveTargetByNameSearch(
        AgentIntent intent,
        IReadOnlyList<ComparableLine> fileLines,
        int fileBaseLine,
        string purpose)
    {
        var searchableText = BuildSearchableIntentText(intent);
        // Candidate identifiers come from the intent text and are deduplicated case-insensitively,
        // keeping the first spelling. Each is then searched for case-sensitively in the file.
        var candidates = IdentifierPattern
            .Matches(searchableText)
            .Select(match => match.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (var candidate in candidates)
        {
            var definitionHits = new List<int>();
            for (var index = 0; index < fileLines.Count; index++)
            {
                var line = fileLines[index].Display;
                var trimmed = line.Trim();
                // Lines that start like a comment are skipped, so a name mentioned in a comment is
                // not counted as a hit.
                if (trimmed.StartsWith("//", StringComparison.Ordinal)
                    || trimmed.StartsWith("/*", StringComparison.Ordinal)
                    || trimmed.StartsWith("*", StringComparison.Ordinal))
                {
                    continue;
                }

                // A hit is the name followed by an opening parenthesis on a line that has no
                // control keyword before a parenthesis. For example, "public void Save(int x)"
                // counts for candidate Save, but "if (Save(x))" does not. Call sites also count as
                // hits.
                if (Regex.IsMatch(trimmed, $@"\b{Regex.Escape(candidate)}\s*\(", RegexOptions.CultureInvariant)
                    && !Regex.IsMatch(trimmed, @"\b(if|for|foreach|while|switch|catch|using|lock)\s*\(", RegexOptions.CultureInvariant))
                {
                    definitionHits.Add(index);
                }
            }

            // The candidate must occur exactly once. A method that is also called elsewhere in the
            // window gives two hits and is skipped in favour of the next candidate.
            if (definitionHits.Count != 1)
            {
                continue;
            }

            var startIndex = definitionHits[0];
            // The start moves up over lines that begin with '[', so attributes stay inside the
            // target range.
            while (startIndex > 0 && fileLines[startIndex - 1].Display.TrimStart().StartsWith("[", StringComparison.Ordinal))
            {
                startIndex--;
            }

            var bodyStart = -1;
            // The body opens at the first '{' found from the signature line downward, which allows
            // a brace on the next line.
            for (var index = definitionHits[0]; index < fileLines.Count; index++)
            {
                if (fileLines[index].Display.Contains('{', StringComparison.Ordinal))
                {
                    bodyStart = index;
                    break;
                }
            }

            if (bodyStart < 0)
            {
                continue;
            }

            // Braces are counted per line from the opening line until the running depth returns to
            // zero. A line such as "{ }" closes at once, giving a one-line body.
            var depth = 0;
            for (var index = bodyStart; index < fileLines.Count; index++)
            {
                depth += CountChar(fileLines[index].Display, '{');
                depth -= CountChar(fileLines[index].Display, '}');
                if (depth == 0)
                {
                    // The result is converted back to absolute line numbers with a fixed 0.75
                    // confidence and is marked not exact. The first candidate that resolves wins.
                    return new PatchTarget(
                        fileBaseLine + startIndex,
                        fileBaseLine + index,
                        candidate,
                        purpose,
                        Kind: "method",
                        Strategy: "name-search",
                        Confidence: 0.75,
                        ExactMatch: false);
                }
            }
        }

        // This is reached when no candidate had a single hit with a balanced body, including
        // bodies that never close within the window.
        return null;
    }

    private static bool IsBroadMultiMemberIntent(AgentIntent intent)
    {
        return ModifyScopeClassifier.IsBroadMultiMemberIntent(intent);
    }

    private static string BuildSearchableIntentText(AgentIntent intent)
    {
        // The searchable text is the objective, the original input, and the content of every
        // plan_step_instructions section, joined by newlines.
        var builder = new System.Text.StringBuilder(intent.Objective);
        builder.Append('\n').Append(intent.OriginalInput);

        foreach (var section in intent.RelevantSections.Where(section =>
            string.Equals(section.Purpose, "plan_step_instructions", StringComparison.OrdinalIgnoreCase)))
        {
            builder.Append('\n').Append(section.Content);
        }

        return builder.ToString();
    }

    private static string FormatEditTarget(ModifyEdit edit)
    {
        // Without a search text only the path is reported. The replace text is reported only by
        // its length, never its content.
        if (string.IsNullOrWhiteSpace(edit.Search))
        {
            return $"path={edit.TargetPath ?? "<missing>"} search=<missing>";
        }

        var parts = new List<string>
        {
            $"path={edit.TargetPath ?? "<missing>"}",
            $"search={Regex.Replace(edit.Search.Trim(), @"\s+", " ")}"
        };

        if (edit.Replace is not null)
        {
            parts.Add($"replaceLength={edit.Replace.Length}");
        }

        return string.Join(" ", parts);
    }

    private static List<ComparableLine> SliceLines(
        IReadOnlyList<ComparableLine> lines,
        int startLine,
        int endLine,
        int fileBaseLine)
    {
        var start = Math.Max(0, startLine - fileBaseLine);
        var count = Math.Max(0, endLine - startLine + 1);
        if (count == 0 || start >= lines.Count)
        {
            return [];
        }

        return lines.Skip(start).Take(Math.Min(count, lines.Count - start)).ToList();
    }

    private static bool DetectStructureMismatch(PatchPlan patchPlan)
    {
        // Only structured member targets that have a member name are checked. Other targets never
        // report a mismatch.
        if (!IsStructuredMemberTarget(patchPlan.Target.Kind) || string.IsNullOrWhiteSpace(patchPlan.Target.MemberName))
        {
            return false;
        }

        var updatedFirstCodeLine = FindFirstSignificantCodeLine(patchPlan.UpdatedTargetLines);
        var originalFirstCodeLine = FindFirstSignificantCodeLine(patchPlan.OriginalTargetLines);

        // If either version has no code line outside comments, the structure cannot be compared,
        // so it is treated as a mismatch.
        if (updatedFirstCodeLine is null || originalFirstCodeLine is null)
        {
            return true;
        }

        var originalStructure = NormalizeStructureLine(originalFirstCodeLine);
        var updatedStructure = NormalizeStructureLine(updatedFirstCodeLine);

        // A changed first line is allowed as long as it still names the member as a whole word. A
        // signature edit such as an added parameter passes, but a line naming some other member
        // does not.
        if (!string.Equals(updatedStructure, originalStructure, StringComparison.Ordinal)
            && !ContainsWholeWord(updatedStructure, patchPlan.Target.MemberName))
        {
            return true;
        }

        var updatedBody = JoinLines(patchPlan.UpdatedTargetLines);
        // The last check is whether the updated lines have the same number of '{' as '}'.
        return CountChar(updatedBody, '{') != CountChar(updatedBody, '}');
    }

    private static void ValidatePatchPlanSanity(PatchPlan patchPlan)
    {
        // Every failed check is collected, so one exception reports all problems together.
        var errors = new List<string>();
        var fileStart = patchPlan.FileBaseLine;
        var fileEnd = patchPlan.FileBaseLine + patchPlan.FileLines.Count - 1;

        if (patchPlan.Target.StartLine > patchPlan.Target.EndLine)
        {
            errors.Add("Target range is invalid.");
        }

        if (patchPlan.Target.StartLine < fileStart || patchPlan.Target.EndLine > fileEnd)
        {
            errors.Add("Target range is outside file bounds.");
        }

        if (patchPlan.OriginalTargetLines.Count == 0)
        {
            errors.Add("Target resolution failed.");
        }

        var expectedTargetLineCount = Math.Max(0, patchPlan.Target.EndLine - patchPlan.Target.StartLine + 1);
        if (patchPlan.OriginalTargetLines.Count != expectedTargetLineCount)
        {
            errors.Add("Target range does not align with the resolved file section.");
        }

        if (patchPlan.UpdatedFileLines.Count == 0)
        {
            errors.Add("Updated patch content is empty.");
        }

        if (errors.Count == 0)
        {
            // The diff is computed only after the range checks pass. The change size is the larger
            // of deleted and inserted line counts, divided by the window length, with a floor of 1
            // so an empty window cannot divide by zero.
            var operations = BuildOperations(patchPlan.OriginalTargetLines, patchPlan.UpdatedTargetLines, patchPlan.Target.StartLine);
            var changedLineCount = operations.Count(operation => operation.Kind == DiffOperationKind.Delete);
            var insertCount = operations.Count(operation => operation.Kind == DiffOperationKind.Insert);
            var rawChangeSize = Math.Max(changedLineCount, insertCount);
            var changeRatio = rawChangeSize / (double)Math.Max(1, patchPlan.FileLines.Count);
            // For example, a 100-line window, a target covering all of it, and 86 deletions with
            // 40 insertions give a size of 86 and a ratio of 0.86. That counts as replacing the
            // whole file.
            var replacesWholeFile = patchPlan.Target.StartLine == fileStart
                && patchPlan.Target.EndLine == fileEnd
                && rawChangeSize > 0
                && changeRatio >= 0.85;

            if (!patchPlan.AllowsWholeFileRewrite && replacesWholeFile)
            {
                errors.Add("Full-file replacement is not allowed.");
            }

            // This second threshold applies to any target. In the same window, 91 changed lines
            // fail here even when the target covers only part of the file.
            if (!patchPlan.AllowsWholeFileRewrite && rawChangeSize > 0 && changeRatio > 0.9)
            {
                errors.Add("Patch changes too much content before diff generation.");
            }
        }

        if (errors.Count > 0)
        {
            throw new InvalidOperationException("Modify patch sanity validation failed: " + string.Join("; ", errors));
        }
    }

    private static string? FindFirstSignificantCodeLine(IReadOnlyList<ComparableLine> lines)
    {
        foreach (var line in lines)
        {
            // The returned value keeps trailing text and removes only leading whitespace, so the
            // caller compares a signature line, not indentation.
            var value = line.Comparable.TrimStart();
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            if (value.StartsWith("//", StringComparison.Ordinal)
                || value.StartsWith("/*", StringComparison.Ordinal)
                || value.StartsWith("*", StringComparison.Ordinal)
                || value.StartsWith("///", StringComparison.Ordinal))
            {
                continue;
            }

            return value;
        }

        return null;
    }

    private static bool HasSuspiciousDuplicateBlocks(
        IReadOnlyList<ComparableLine> updatedLines,
        IReadOnlyList<ComparableLine> originalLines)
    {
        // Duplication is measured over windows of three consecutive significant lines. Fewer than
        // three such lines give no windows and no finding.
        var windows = ExtractSignificantWindows(updatedLines);
        if (windows.Count == 0)
        {
            return false;
        }

        var originalWindows = ExtractSignificantWindows(originalLines).ToHashSet(StringComparer.Ordinal);
        // A block is suspicious only when it repeats in the updated lines and never appears in the
        // original. Repetition already in the original is tolerated. For example, lines A, B, C
        // written twice in the updated lines, with no A-B-C window in the original, return true.
        return windows
            .GroupBy(window => window, StringComparer.Ordinal)
            .Any(group => group.Count() > 1 && !originalWindows.Contains(group.Key));
    }

    private static List<string> ExtractSignificantWindows(IReadOnlyList<ComparableLine> lines)
    {
        var meaningful = lines
            .Select(line => line.Comparable.Trim())
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Where(line => !line.StartsWith("//", StringComparison.Ordinal)
                && !line.StartsWith("/*", StringComparison.Ordinal)
                && !line.StartsWith("*", StringComparison.Ordinal))
            .ToArray();

        var result = new List<string>();
        // n significant lines give n minus 2 overlapping windows. When n is below 3 the bound is
        // negative and the loop does not run.
        for (var index = 0; index <= meaningful.Length - 3; index++)
        {
            result.Add(string.Join("\n", meaningful.Skip(index).Take(3)));
        }

        return result;
    }

    private static bool CanApplyByInsertionOnly(IReadOnlyList<ComparableLine> originalLines, IReadOnlyList<ComparableLine> updatedLines)
    {
        // This is a greedy in-order match: each original line must appear in the updated lines in
        // the same order, and extra updated lines are skipped. For example, [a,b] against [a,x,b]
        // is true, and against [b,a] is false.
        var originalCursor = 0;
        var updatedCursor = 0;

        while (originalCursor < originalLines.Count && updatedCursor < updatedLines.Count)
        {
            if (string.Equals(originalLines[originalCursor].Comparable, updatedLines[updatedCursor].Comparable, StringComparison.Ordinal))
            {
                originalCursor++;
                updatedCursor++;
                continue;
            }

            updatedCursor++;
        }

        return originalCursor == originalLines.Count;
    }

    private static List<UnifiedDiffHunk> BuildSnapshotHunks(IReadOnlyList<DiffOperation> operations)
    {
        // Each change keeps its index in the full operation list, because context is taken from
        // its Equal neighbours there.
        var changedOperations = operations
            .Select((operation, index) => new IndexedDiffOperation(index, operation))
            .Where(entry => entry.Operation.Kind != DiffOperationKind.Equal)
            .ToArray();

        if (changedOperations.Length == 0)
        {
            return [];
        }

        // Each change is widened by context and overlapping or touching ranges are merged. Each
        // merged range then becomes one hunk.
        var fallbackRanges = BuildFallbackHunkRanges(operations, changedOperations);
        var result = new List<UnifiedDiffHunk>(fallbackRanges.Count);

        foreach (var range in fallbackRanges)
        {
            var hunkOperations = operations.Skip(range.StartIndex).Take(range.EndIndex - range.StartIndex + 1).ToList();
            if (hunkOperations.Count == 0)
            {
                continue;
            }

            hunkOperations = NormalizeInsertionOnlyHunkOperations(operations, range.StartIndex, range.EndIndex, hunkOperations);
            result.Add(CreateUnifiedDiffHunk(hunkOperations));
        }

        return result;
    }

    private static List<HunkRange> BuildFallbackHunkRanges(
        IReadOnlyList<DiffOperation> operations,
        IReadOnlyList<IndexedDiffOperation> changedOperations)
    {
        var ranges = new List<HunkRange>();
        foreach (var changedOperation in changedOperations)
        {
            var candidate = ExpandToContextLines(operations, changedOperation.Index, changedOperation.Index);
            var startIndex = candidate.StartIndex;
            var endIndex = candidate.EndIndex;

            // A range merges with the previous one when it starts no later than the line right
            // after the previous end. With two context lines, changes at indexes 5 and 9 give
            // [3,7] and [7,11], which merge into [3,11]. Changes at 5 and 11 give [3,7] and
            // [9,13], which stay separate.
            if (ranges.Count == 0 || startIndex > ranges[^1].EndIndex + 1)
            {
                ranges.Add(new HunkRange(startIndex, endIndex));
                continue;
            }

            ranges[^1] = ranges[^1] with
            {
                EndIndex = Math.Max(ranges[^1].EndIndex, endIndex)
            };
        }

        return ranges;
    }

    private static HunkRange ExpandToContextLines(
        IReadOnlyList<DiffOperation> operations,
        int rawStartIndex,
        int rawEndIndex)
    {
        const int ContextLines = 2;

        var startIndex = rawStartIndex;
        // Only Equal operations are added as context, at most two per side. Expansion stops early
        // at the list edge or at another change, which the merge step then joins.
        for (var added = 0; startIndex > 0 && added < ContextLines; added++)
        {
            var candidate = startIndex - 1;
            var kind = operations[candidate].Kind;
            if (kind != DiffOperationKind.Equal)
            {
                break;
            }

            startIndex = candidate;
        }

        var endIndex = rawEndIndex;
        for (var added = 0; endIndex < operations.Count - 1 && added < ContextLines; added++)
        {
            var candidate = endIndex + 1;
            var kind = operations[candidate].Kind;
            if (kind != DiffOperationKind.Equal)
            {
                break;
            }

            endIndex = candidate;
        }

        return new HunkRange(startIndex, endIndex);
    }

    private static List<DiffOperation> NormalizeInsertionOnlyHunkOperations(
        IReadOnlyList<DiffOperation> allOperations,
        int startIndex,
        int endIndex,
        List<DiffOperation> hunkOperations)
    {
        // Hunks that already contain an Equal or Delete operation are returned unchanged. Only a
        // hunk made purely of insertions is considered.
        if (hunkOperations.Count == 0
            || hunkOperations.Any(operation => operation.Kind == DiffOperationKind.Delete)
            || hunkOperations.Any(operation => operation.Kind == DiffOperationKind.Equal))
        {
            return hunkOperations;
        }

        var contextualized = new List<DiffOperation>(hunkOperations.Count + 2);

        // At most one Equal neighbour is taken from each side of the hunk's range in the full
        // list. The original list is returned when neither side has one.
        if (startIndex > 0 && allOperations[startIndex - 1].Kind == DiffOperationKind.Equal)
        {
            contextualized.Add(allOperations[startIndex - 1]);
        }

        contextualized.AddRange(hunkOperations);

        if (endIndex < allOperations.Count - 1 && allOperations[endIndex + 1].Kind == DiffOperationKind.Equal)
        {
            contextualized.Add(allOperations[endIndex + 1]);
        }

        return contextualized.Count > hunkOperations.Count
            ? contextualized
            : hunkOperations;
    }

    private static UnifiedDiffHunk CreateUnifiedDiffHunk(IReadOnlyList<DiffOperation> operations)
    {
        var originalRange = CalculateHunkRange(operations, useOriginalRange: true);
        var newRange = CalculateHunkRange(operations, useOriginalRange: false);
        var lines = operations.Select(operation => operation.ToDiffLine()).ToList();

        return new UnifiedDiffHunk(originalRange.Start, originalRange.Count, newRange.Start, newRange.Count, lines);
    }

    private static DiffRange CalculateHunkRange(IReadOnlyList<DiffOperation> operations, bool useOriginalRange)
    {
        // The original side ignores Insert operations and the new side ignores Delete operations.
        // The start comes from the first remaining operation, and the count assumes consecutive
        // line numbers up to the last one.
        var relevant = operations.Where(operation => useOriginalRange ? operation.Kind != DiffOperationKind.Insert : operation.Kind != DiffOperationKind.Delete)
            .ToArray();

        if (relevant.Length == 0)
        {
            // With nothing on this side, such as an insert-only hunk on the original side, the
            // count is 0 and the start is one less than the first operation's line, clamped at 0.
            // For example, OldStart 5 gives "4,0".
            var fallback = operations[0];
            var start = useOriginalRange ? Math.Max(0, fallback.OldStart - 1) : Math.Max(0, fallback.NewStart - 1);
            return new DiffRange(start, 0);
        }

        var startLine = useOriginalRange ? relevant[0].OldStart : relevant[0].NewStart;
        var endLine = useOriginalRange ? relevant[^1].OldStart : relevant[^1].NewStart;
        return new DiffRange(startLine, endLine - startLine + 1);
    }

    private static string CreateAppliedEditKey(AppliedAnchorEdit edit)
    {
        // Edits with the same anchor type and identifier share a key, whatever their line ranges.
        return $"{edit.AnchorType}|{edit.Identifier}";
    }

    private static IReadOnlyList<AppliedAnchorEdit> GroupAppliedEditsByAnchor(string targetPath, IReadOnlyList<AppliedAnchorEdit> appliedEdits)
    {
        return appliedEdits
            .GroupBy(CreateAppliedEditKey, StringComparer.Ordinal)
            .Select(group =>
            {
                var groupEdits = group.ToArray();
                // Edits on one anchor merge into a single span from the lowest start to the
                // highest end. An EndLine below StartLine counts as StartLine. The operation
                // becomes "grouped" when more than one edit merged.
                return new AppliedAnchorEdit(
                    groupEdits.Length == 1 ? groupEdits[0].Operation : "grouped",
                    groupEdits[0].AnchorType,
                    groupEdits[0].Identifier,
                    groupEdits.Min(edit => edit.StartLine),
                    groupEdits.Max(edit => Math.Max(edit.StartLine, edit.EndLine)));
            })
            .OrderBy(edit => edit.StartLine)
            .ThenBy(edit => edit.EndLine)
            .ThenBy(edit => edit.AnchorType, StringComparer.Ordinal)
            .ThenBy(edit => edit.Identifier, StringComparer.Ordinal)
            .ToArray();
    }

    private static IReadOnlyList<EditScopeRange> ResolveAllowedScopeRanges(
        PatchPlan patchPlan,
        IReadOnlyList<AppliedAnchorEdit> groupedAppliedEdits)
    {
        // File-scoped plans allow the whole target range instead of the per-edit spans.
        if (IsFileScopedBoundaryValidation(patchPlan))
        {
            return new[] { new EditScopeRange(patchPlan.Target.StartLine, patchPlan.Target.EndLine) };
        }

        // Otherwise each grouped edit's span is an allowed range, with identical spans removed.
        // The target range is used only when there are no edits.
        var ranges = groupedAppliedEdits
            .Select(edit => new EditScopeRange(edit.StartLine, Math.Max(edit.StartLine, edit.EndLine)))
            .Distinct()
            .ToArray();

        if (ranges.Length > 0)
        {
            return ranges;
        }

        return new[]
        {
            new EditScopeRange(patchPlan.Target.StartLine, patchPlan.Target.EndLine)
        };
    }

    private static bool IsFileScopedBoundaryValidation(PatchPlan patchPlan)
    {
        var isFileTarget = string.Equals(patchPlan.Target.Kind, "file", StringComparison.OrdinalIgnoreCase);
        var isMultiMemberFileScope = string.Equals(patchPlan.Target.Strategy, "multi-member-file-scope", StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(patchPlan.Target.Strategy, "whole-file", StringComparison.OrdinalIgnoreCase);
        // A target counts as whole-file when it starts at the window's first line and ends at its
        // last, even if its kind or strategy says otherwise.
        var spansWholeFile = patchPlan.Target.StartLine == patchPlan.FileBaseLine
                             && patchPlan.Target.EndLine == patchPlan.FileBaseLine + patchPlan.FileLines.Count - 1;
        return isFileTarget || isMultiMemberFileScope || spansWholeFile;
    }

    private static List<DiffOperation> BuildOperations(
        IReadOnlyList<ComparableLine> originalLines,
        IReadOnlyList<ComparableLine> updatedLines,
        int baseLine)
    {
        // This is the greedy shortest-edit-script search. For each diagonal k = x - y, a frontier
        // holds the furthest original index reached. Each distance's frontier is kept so the
        // backtrack can replay the path, and baseLine is passed on for line numbering.
        var frontierHistory = new List<Dictionary<int, int>>();
        // The seed {1: 0} lets distance 0 on diagonal 0 start at x = 0 by "moving down" from
        // diagonal 1.
        var initialFrontier = new Dictionary<int, int> { [1] = 0 };
        var maxDistance = originalLines.Count + updatedLines.Count;

        for (var distance = 0; distance <= maxDistance; distance++)
        {
            var currentFrontier = new Dictionary<int, int>();
            for (var diagonal = -distance; diagonal <= distance; diagonal += 2)
            {
                // On the edge diagonals there is only one neighbour to come from. Elsewhere the
                // step extends whichever neighbour reached further: moving down inserts an updated
                // line, and stepping right deletes an original line.
                var moveDown = diagonal == -distance || (diagonal != distance && GetFrontier(initialFrontier, diagonal - 1) < GetFrontier(initialFrontier, diagonal + 1));
                var previousX = moveDown ? GetFrontier(initialFrontier, diagonal + 1) : GetFrontier(initialFrontier, diagonal - 1) + 1;
                var x = previousX;
                var y = x - diagonal;

                // Matching lines are followed along the diagonal by Display text, ordinally, so
                // whitespace differences count as changes here, unlike the Comparable checks
                // elsewhere. For example, [a,b] against [a,c,b] matches a at distance 0. At
                // distance 1, diagonal -1 moves down to x=1, y=2 and matches b, giving Equal a,
                // Insert c, Equal b.
                while (x < originalLines.Count && y < updatedLines.Count && string.Equals(originalLines[x].Display, updatedLines[y].Display, StringComparison.Ordinal))
                {
                    x++;
                    y++;
                }

                currentFrontier[diagonal] = x;

                // The final frontier is stored before backtracking, so the history has one entry
                // per distance, including the last.
                if (x >= originalLines.Count && y >= updatedLines.Count)
                {
                    frontierHistory.Add(currentFrontier);
                    return BacktrackOperations(frontierHistory, originalLines, updatedLines, baseLine);
                }
            }

            frontierHistory.Add(currentFrontier);
            initialFrontier = currentFrontier;
        }

        throw new InvalidOperationException("Failed to compute line-based diff.");
    }
}
