/*
 * Applies a batch of search/replace edits to one file's lines inside a line boundary (the scope),
 * returning either the edited lines or a failure that carries the untouched original lines. Apply
 * first runs a preflight over the original lines that locates each edit by exact text, then by
 * whitespace-normalized whole lines, then by whitespace-collapsed text, and rejects no-ops,
 * ambiguous or missing searches, and overlapping or nested edits. Only then does it apply the
 * edits in order to a working copy, each through the same three matching tiers, and any failure
 * aborts the whole batch. Line numbers are absolute: fileBaseLine is the number of the first
 * element of the line list, and scope lines become indexes by subtracting it.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class AnchorModificationEngine : IAnchorModificationEngine
{
    public AnchorModificationEngine(IMethodCatalogService methodCatalogService)
    {
    }

    /// <summary>
    /// Returns success with the final lines, the count of edits that changed text, a record per
    /// changing edit, their deduplicated identifiers, a strategy label, an exactness flag, a
    /// confidence of 1.0 or 0.9, and the boundary end shifted by the net line change. Every failure
    /// path goes through Fail, so the caller gets the original lines back.
    /// </summary>
    public AnchorModificationResult Apply(
        string targetPath,
        IReadOnlyList<string> originalFileLines,
        int fileBaseLine,
        AnchorScope scope,
        IReadOnlyList<ModifyEdit> edits,
        IReadOnlyList<MethodDescriptor> methods,
        IReadOnlyList<SymbolDescriptor> symbols)
    {
        // An empty batch skips preflight entirely and succeeds with a copy of the original lines,
        // zero operations, the "exact-anchor" label, full confidence and the boundary end
        // unchanged.
        if (edits.Count == 0)
        {
            return new AnchorModificationResult(true, originalFileLines.ToArray(), 0, Array.Empty<AppliedAnchorEdit>(), Array.Empty<string>(), "exact-anchor", true, 1.0, scope.EndLine, null, null);
        }

        var normalizedTargetPath = NormalizePath(targetPath);
        // Preflight resolves every edit against the original lines, not the working copy, so
        // overlap and nesting are judged on positions before any edit shifts later lines.
        var preflight = ValidateAtomicNonOverlappingEdits(originalFileLines, scope, fileBaseLine, edits);
        if (!preflight.Succeeded)
        {
            return Fail(originalFileLines, scope, preflight.FailureReason ?? "Modify edits failed preflight validation.", preflight.FailureDiagnostic ?? "One or more edits were not atomic.");
        }

        // Edits are applied to this copy only; originalFileLines is never changed, which is what
        // lets a failure at edit N discard edits 1 to N-1 and return the original.
        var working = originalFileLines.ToList();
        var appliedOperationCount = 0;
        var appliedEdits = new List<AppliedAnchorEdit>(edits.Count);
        var appliedSearches = new List<string>();
        var usedFallback = false;
        var scopeEndLine = scope.EndLine; // Track dynamic scope end
        for (var i = 0; i < edits.Count; i++)
        {
            var edit = edits[i];
            // Every edit must name the same file as targetPath once backslashes become slashes and
            // outer spaces are trimmed, compared ignoring case; for example "Src\A.cs " matches
            // "src/a.cs", while a missing path fails.
            if (string.IsNullOrWhiteSpace(edit.TargetPath) || !string.Equals(NormalizePath(edit.TargetPath!), normalizedTargetPath, StringComparison.OrdinalIgnoreCase))
            {
                return Fail(originalFileLines, scope, "Modify result contains multiple file changes.", FormatEditTarget(edit));
            }

            // Preflight skips whitespace-only searches instead of rejecting them, so this is where
            // such an edit actually fails.
            if (string.IsNullOrWhiteSpace(edit.Search))
            {
                return Fail(originalFileLines, scope, "Modify result contains an edit without search.", FormatEditTarget(edit));
            }

            if (edit.Replace is null)
            {
                return Fail(originalFileLines, scope, "Modify result contains an edit without replace.", FormatEditTarget(edit));
            }

            // Use dynamic scope that grows as lines are added
            var dynamicScope = new AnchorScope(scope.StartLine, scopeEndLine);
            var applyResult = ApplySearchReplaceEdit(working, edit, dynamicScope, fileBaseLine);
            if (!applyResult.Succeeded)
            {
                var failureScope = dynamicScope;
                // The failure reports the boundary as it stood for this edit, while the returned
                // lines are still the original ones.
                return Fail(originalFileLines, failureScope, applyResult.FailureReason ?? "Edit application failed.", applyResult.FailureDiagnostic ?? FormatEditTarget(edit));
            }

            working = applyResult.UpdatedLines.ToList();
            // Update scope end when lines are added or removed
            scopeEndLine = scope.EndLine + (working.Count - originalFileLines.Count);
            // A single fallback edit marks the whole result as normalized, clears the exactness
            // flag and lowers confidence to 0.9.
            usedFallback |= applyResult.UsedNormalizedFallback;
            // An edit whose replacement leaves the text identical still succeeds but adds nothing
            // to the count, the applied-edit list or the identifiers.
            if (applyResult.Changed)
            {
                appliedOperationCount += applyResult.AppliedOperationCount;
                appliedEdits.Add(new AppliedAnchorEdit(
                    "replace",
                    applyResult.UsedNormalizedFallback ? "normalized-search" : "exact-search",
                    CreateEditIdentifier(edit.Search!),
                    applyResult.StartLine,
                    Math.Max(applyResult.StartLine, applyResult.EndLine)));
                appliedSearches.Add(CreateEditIdentifier(edit.Search!));
            }
        }

        // Identifiers are deduplicated ignoring case, while the applied-edit list keeps one entry
        // per changing edit, so the two can differ in length.
        return new AnchorModificationResult(true, working, appliedOperationCount, appliedEdits, appliedSearches.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), usedFallback ? "search-replace-normalized" : "search-replace", !usedFallback, usedFallback ? 0.9 : 1.0, scopeEndLine, null, null);
    }

    /// <summary>
    /// Apply a single search/replace edit within the scope boundary.
    /// Uses deterministic exact matching first, then normalized whitespace matching.
    /// </summary>
    private static EditApplyResult ApplySearchReplaceEdit(IReadOnlyList<string> working, ModifyEdit edit, AnchorScope scope, int fileBaseLine)
    {
        // Line endings are normalized so a search written with CRLF can match the working text,
        // which is joined with "\n".
        var search = NormalizeLineEndings(edit.Search ?? string.Empty);
        var replace = NormalizeLineEndings(edit.Replace ?? string.Empty);
        if (string.IsNullOrEmpty(search))
        {
            return new EditApplyResult(false, working, false, 0, false, 0, 0, "Modify result contains an edit without search.", FormatEditTarget(edit));
        }

        // Check for placeholder abbreviations
        if (ModifyEditContentPolicy.ContainsPlaceholderAbbreviation(search) || ModifyEditContentPolicy.ContainsPlaceholderAbbreviation(replace))
        {
            return new EditApplyResult(false, working, false, 0, false, 0, 0, "Search and replace must be exact source-grounded snippets and must not contain placeholder abbreviations.", FormatEditTarget(edit));
        }

        // Find exact matches within the scope
        var exactMatches = FindExactMatches(working, search, scope, fileBaseLine);
        // Several exact hits are rejected rather than resolved to the first, because the edit
        // would otherwise land in a spot the caller cannot predict.
        if (exactMatches.Count > 1)
        {
            return new EditApplyResult(false, working, false, 0, false, 0, 0, "Search block matched multiple exact locations within the provided boundary. Disambiguate by expanding the search snippet.", $"{FormatEditTarget(edit)} matchCount={exactMatches.Count}");
        }

        if (exactMatches.Count == 1)
        {
            return ReplaceByExactMatch(working, exactMatches[0], search, replace);
        }

        // Fall back to normalized whitespace matching
        var normalizedMatches = FindNormalizedMatches(working, search, scope, fileBaseLine);
        if (normalizedMatches.Count == 0)
        {
            // A search identical to its replace that already fills the boundary is a no-op.
            if (IsBoundaryEquivalentNoOp(search, replace, working, scope, fileBaseLine))
            {
                // A successful, unchanged result whose reported range is the whole boundary.
                return new EditApplyResult(true, working, false, 0, false, scope.StartLine, scope.EndLine, null, null);
            }

            // This tier ignores where whitespace and line breaks fall but not whether they exist:
            // "Call(a,\n    b)" matches "Call(a, b)", whereas "Call(a,b)" does not.
            var reflowedMatches = FindReflowedMatches(working, search, scope, fileBaseLine);
            if (reflowedMatches.Count == 1)
            {
                return ReplaceByReflowedMatch(working, reflowedMatches[0], replace);
            }

            if (reflowedMatches.Count > 1)
            {
                return new EditApplyResult(false, working, false, 0, false, 0, 0, "Search block matched multiple locations once formatting was ignored. Disambiguate by expanding the search snippet.", $"{FormatEditTarget(edit)} matchCount={reflowedMatches.Count}");
            }

            return new EditApplyResult(false, working, false, 0, false, 0, 0, "Search block was not found within the provided boundary.", FormatEditTarget(edit));
        }

        if (normalizedMatches.Count > 1)
        {
            return new EditApplyResult(false, working, false, 0, true, 0, 0, "Search block matched multiple normalized locations within the provided boundary. Disambiguate by expanding the search snippet.", $"{FormatEditTarget(edit)} matchCount={normalizedMatches.Count}");
        }

        // Exactly one normalized hit: the matched whole lines are swapped for the replacement's
        // lines.
        return ReplaceByNormalizedMatch(working, normalizedMatches[0], replace, fileBaseLine);
    }

    /// <summary>
    /// Apply a placeholder-aware search/replace. The search may contain omitted-code placeholders.
    /// </summary>
    private static EditApplyResult ApplyPlaceholderAwareEdit(IReadOnlyList<string> working, ModifyEdit edit, AnchorScope scope, int fileBaseLine)
    {
        var search = NormalizeLineEndings(edit.Search ?? string.Empty);
        var replace = NormalizeLineEndings(edit.Replace ?? string.Empty);
        if (!ModifyEditContentPolicy.ContainsPlaceholderAbbreviation(search) && ModifyEditContentPolicy.ContainsPlaceholderAbbreviation(replace))
        {
            return new EditApplyResult(false, working, false, 0, false, 0, 0, "Replace contains placeholder lines but search does not provide omitted-code anchors.", FormatEditTarget(edit));
        }

        var searchLines = ModifyEditContentPolicy.SplitLines(search);
        var startIndex = Math.Max(0, scope.StartLine - fileBaseLine);
        var endIndex = Math.Min(working.Count - 1, scope.EndLine - fileBaseLine);
        var matches = new List<PlaceholderSearchMatch>();

        for (var candidateIndex = startIndex; candidateIndex <= endIndex; candidateIndex++)
        {
            if (!ModifyEditContentPolicy.TryMatchPattern(searchLines, working, candidateIndex, requireFullSourceConsumption: false, out var match))
            {
                continue;
            }

            var candidateLineCount = match.MatchedLineCount - candidateIndex;
            if (candidateLineCount <= 0)
            {
                continue;
            }

            var candidateEndIndex = candidateIndex + candidateLineCount - 1;
            if (candidateEndIndex > endIndex)
            {
                continue;
            }

            matches.Add(new PlaceholderSearchMatch(candidateIndex, candidateLineCount, match.Captures));
        }

        if (matches.Count == 0)
        {
            return new EditApplyResult(false, working, false, 0, false, 0, 0, "Search block was not found within the provided boundary.", FormatEditTarget(edit));
        }

        if (matches.Count > 1)
        {
            return new EditApplyResult(false, working, false, 0, false, 0, 0, "Search block matched multiple placeholder-aware locations within the provided boundary. Disambiguate by expanding the search snippet.", $"{FormatEditTarget(edit)} matchCount={matches.Count}");
        }

        var selected = matches[0];
        var replacement = replace;
        if (ModifyEditContentPolicy.ContainsPlaceholderAbbreviation(replace) &&
            !ModifyEditContentPolicy.TryMaterializePlaceholderReplace(replace, selected.Captures, out replacement, out var materializationFailure))
        {
            return new EditApplyResult(false, working, false, 0, false, 0, 0, materializationFailure ?? "Replace placeholder pattern could not be resolved.", FormatEditTarget(edit));
        }

        return ReplaceByLineMatch(working, selected.StartIndex, selected.LineCount, replacement, fileBaseLine);
    }

    private static EditApplyResult ReplaceByExactMatch(IReadOnlyList<string> working, ExactSearchMatch match, string search, string replace)
    {
        // Join the entire working file with \n to preserve multi-line structure,
        // then splice in the replacement.
        var workingText = JoinLines(working);
        var beforeMatch = workingText[..match.StartIndex];
        // The match length equals search.Length because this tier only accepts identical text.
        var afterMatch = workingText[(match.StartIndex + search.Length)..];
        // A multi-line search matched exactly, so its lines after the first carry the file's own
        // indentation; a replace whose first line is indented as the search's is written the same
        // way and is spliced in as given.
        var adjustedReplace = search.Contains('\n') && LeadingWhitespace(replace) == LeadingWhitespace(search)
            ? replace
            : StripSpuriousLeadingIndent(workingText, match.StartIndex, replace);
        var updatedText = beforeMatch + adjustedReplace + afterMatch;
        // A splice that rebuilds the same text returns the input list with Changed false, which
        // Apply counts as applied but not recorded.
        if (string.Equals(updatedText, workingText, StringComparison.Ordinal))
        {
            return new EditApplyResult(true, working, false, 0, false, match.StartLine, match.EndLine, null, null);
        }

        return new EditApplyResult(true, SplitLines(updatedText), true, 1, false, match.StartLine, match.EndLine, null, null);
    }

    // When the match starts after leading indentation on its source line (only spaces or
    // tabs before it), that indentation stays in place. The replacement's own first-line
    // indentation is therefore dropped, and the following lines are re-based from the
    // replacement's first-line indentation onto the source line's indentation.
    private static string StripSpuriousLeadingIndent(string workingText, int matchStartIndex, string replace)
    {
        if (string.IsNullOrEmpty(replace))
        {
            return replace;
        }

        // Finds the start of the line containing the match by searching back for the previous
        // "\n"; at offset 0 the line starts at 0.
        var sourceLineStart = matchStartIndex == 0 ? 0 : workingText.LastIndexOf('\n', matchStartIndex - 1) + 1;
        var boilerplateLeadingIndent = workingText[sourceLineStart..matchStartIndex];
        // If the match begins at column 0, or anything other than spaces and tabs precedes it on
        // its line, the replacement is used as given.
        if (boilerplateLeadingIndent.Length == 0 ||
            boilerplateLeadingIndent.Any(character => character != '\t' && character != ' '))
        {
            return replace;
        }

        // Example: the source line "    foo();" is matched at "foo();" and the replacement is "
        // bar();\n    baz();"; the first-line indent "  " is dropped, giving "bar();", and the
        // second line keeps its extra depth as "      baz();".
        var replaceLines = replace.Replace("\r\n", "\n").Split('\n');
        var seedFirstLineIndent = LeadingWhitespace(replaceLines[0]);

        for (var lineIndex = 0; lineIndex < replaceLines.Length; lineIndex++)
        {
            // Whitespace-only lines become empty so no stray indentation is written into the file.
            if (string.IsNullOrWhiteSpace(replaceLines[lineIndex]))
            {
                replaceLines[lineIndex] = string.Empty;
                continue;
            }

            replaceLines[lineIndex] = lineIndex == 0
                ? replaceLines[lineIndex][seedFirstLineIndent.Length..]
                : replaceLines[lineIndex].StartsWith(seedFirstLineIndent, StringComparison.Ordinal)
                    ? boilerplateLeadingIndent + replaceLines[lineIndex][seedFirstLineIndent.Length..]
                    : boilerplateLeadingIndent + replaceLines[lineIndex].TrimStart();
        }

        return string.Join("\n", replaceLines);
    }

    private static EditApplyResult ReplaceByNormalizedMatch(IReadOnlyList<string> working, NormalizedSearchMatch match, string replace, int fileBaseLine)
    {
        var updatedWorking = working.ToList();
        var replaceLines = SplitLines(replace);
        var matchIndex = match.StartLine - fileBaseLine;
        if (matchIndex < 0 || matchIndex + match.LineCount > updatedWorking.Count)
        {
            return new EditApplyResult(false, working, false, 0, true, 0, 0, "Normalized search block resolved outside the provided boundary.", $"startLine={match.StartLine} lineCount={match.LineCount}");
        }

        // Indentation is taken from the first replaced line only, so the replacement lands at the
        // depth of the code it replaces whatever indentation it was written with.
        replaceLines = ReindentToMatch(working[matchIndex], replaceLines);
        updatedWorking.RemoveRange(matchIndex, match.LineCount);
        updatedWorking.InsertRange(matchIndex, replaceLines);

        var changed = !working.SequenceEqual(updatedWorking, StringComparer.Ordinal);
        // The fallback flag is set even when nothing changed, and the reported end is the last
        // matched line.
        return new EditApplyResult(true, updatedWorking, changed, changed ? 1 : 0, true, match.StartLine, match.StartLine + Math.Max(0, match.LineCount - 1), null, null);
    }

    /// <summary>
    /// Re-anchor every line of <paramref name="replacementLines"/> to the indentation of the
    /// source line it replaces. The first replacement line's indentation is swapped for that of
    /// <paramref name="replacedLine"/>, and lines starting with the same indentation get the same
    /// swap; other lines are trimmed and given the target indentation, and blank lines become empty.
    /// If the indentation already agrees, the lines are returned unchanged.
    /// </summary>
    private static IReadOnlyList<string> ReindentToMatch(string replacedLine, IReadOnlyList<string> replacementLines)
    {
        if (replacementLines.Count == 0)
        {
            return replacementLines;
        }

        // Only spaces and tabs count as indentation here; other whitespace characters end the
        // prefix.
        var targetIndent = LeadingWhitespace(replacedLine);
        var currentIndent = LeadingWhitespace(replacementLines[0]);
        if (string.Equals(targetIndent, currentIndent, StringComparison.Ordinal))
        {
            return replacementLines;
        }

        var reindented = new List<string>(replacementLines.Count);
        foreach (var line in replacementLines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                reindented.Add(string.Empty);
                continue;
            }

            reindented.Add(line.StartsWith(currentIndent, StringComparison.Ordinal)
                ? targetIndent + line[currentIndent.Length..]
                : targetIndent + line.TrimStart());
        }

        return reindented;
    }

    private static string LeadingWhitespace(string line)
    {
        var end = 0;
        // Scans only leading spaces and tabs; an empty or all-indent line yields itself.
        while (end < line.Length && (line[end] == ' ' || line[end] == '\t'))
        {
            end++;
        }

        return line[..end];
    }

    private static EditApplyResult ReplaceByLineMatch(IReadOnlyList<string> working, int startIndex, int lineCount, string replace, int fileBaseLine)
    {
        var updatedWorking = working.ToList();
        var replaceLines = SplitLines(replace);
        if (startIndex < 0 || startIndex + lineCount > updatedWorking.Count)
        {
            return new EditApplyResult(false, working, false, 0, false, 0, 0, "Resolved placeholder-aware search block is outside the provided boundary.", $"startIndex={startIndex} lineCount={lineCount}");
        }

        updatedWorking.RemoveRange(startIndex, lineCount);
        updatedWorking.InsertRange(startIndex, replaceLines);

        var changed = !working.SequenceEqual(updatedWorking, StringComparer.Ordinal);
        var startLine = fileBaseLine + startIndex;
        return new EditApplyResult(true, updatedWorking, changed, changed ? 1 : 0, false, startLine, startLine + Math.Max(0, lineCount - 1), null, null);
    }

    /// <summary>
    /// Collapses every whitespace run to a single space and drops leading and trailing whitespace,
    /// returning a map from each collapsed index to its source index plus one final entry for the
    /// source length. For "  a \n b" the text is "a b" and the map is [2, 6, 6, 7]: the inserted
    /// space points at the next non-space character.
    /// </summary>
    private static (string Text, int[] Map) CollapseWhitespace(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        var map = new int[text.Length + 1];
        var pendingSpace = false;
        for (var i = 0; i < text.Length; i++)
        {
            if (char.IsWhiteSpace(text[i]))
            {
                pendingSpace = sb.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                map[sb.Length] = i;
                sb.Append(' ');
                pendingSpace = false;
            }

            map[sb.Length] = i;
            sb.Append(text[i]);
        }

        map[sb.Length] = text.Length;
        return (sb.ToString(), map);
    }

    private static IReadOnlyList<ReflowedSearchMatch> FindReflowedMatches(IReadOnlyList<string> working, string search, AnchorScope scope, int fileBaseLine)
    {
        var workingText = JoinLines(working);
        var (collapsedWorking, map) = CollapseWhitespace(workingText);
        // Only the working text needs the map, because offsets into the search are never
        // translated back.
        var collapsedSearch = CollapseWhitespace(search).Text;
        if (collapsedSearch.Length == 0)
        {
            return Array.Empty<ReflowedSearchMatch>();
        }

        var matches = new List<ReflowedSearchMatch>();
        foreach (var collapsedIdx in FindAllIndexes(collapsedWorking, collapsedSearch))
        {
            var origStart = map[collapsedIdx];
            // A collapsed search never starts or ends with a space, so its first and last
            // characters map to real non-space positions; the end is exclusive, leaving
            // surrounding whitespace out of the replaced span.
            var origEndExclusive = map[collapsedIdx + collapsedSearch.Length - 1] + 1;
            // Line numbers are found by counting newlines before the match and inside it.
            var absoluteStartLine = fileBaseLine + CountNewlines(workingText[..origStart]);
            var absoluteEndLine = absoluteStartLine + CountNewlines(workingText[origStart..origEndExclusive]);
            // Hits that begin before or end after the boundary are discarded before counting, so
            // text outside the boundary never makes a search ambiguous.
            if (absoluteStartLine < scope.StartLine || absoluteEndLine > scope.EndLine)
            {
                continue;
            }

            matches.Add(new ReflowedSearchMatch(origStart, origEndExclusive, absoluteStartLine, absoluteEndLine));
        }

        return matches;
    }

    private static EditApplyResult ReplaceByReflowedMatch(IReadOnlyList<string> working, ReflowedSearchMatch match, string replace)
    {
        var workingText = JoinLines(working);
        // Unlike the exact tier, the indentation adjustment always runs here, since the matched
        // text and the search may be laid out differently.
        var adjustedReplace = StripSpuriousLeadingIndent(workingText, match.StartIndex, replace);
        var beforeMatch = workingText[..match.StartIndex];
        var afterMatch = workingText[match.EndIndex..];
        var updatedText = beforeMatch + adjustedReplace + afterMatch;
        if (string.Equals(updatedText, workingText, StringComparison.Ordinal))
        {
            return new EditApplyResult(true, working, false, 0, true, match.StartLine, match.EndLine, null, null);
        }

        return new EditApplyResult(true, SplitLines(updatedText), true, 1, true, match.StartLine, match.EndLine, null, null);
    }

    private static IReadOnlyList<ExactSearchMatch> FindExactMatches(IReadOnlyList<string> working, string search, AnchorScope scope, int fileBaseLine)
    {
        var workingText = JoinLines(working);
        // Occurrences may overlap, so searching "aa" in "aaa" yields two hits and makes the edit
        // ambiguous.
        return FindAllIndexes(workingText, search)
            .Select(index => CreateExactSearchMatch(workingText, search, index, fileBaseLine))
            .Where(match => match.StartLine >= scope.StartLine && match.EndLine <= scope.EndLine)
            .ToArray();
    }

    private static IReadOnlyList<NormalizedSearchMatch> FindNormalizedMatches(IReadOnlyList<string> working, string search, AnchorScope scope, int fileBaseLine)
    {
        var searchLines = SplitLines(search);
        if (searchLines.Count == 0)
        {
            return Array.Empty<NormalizedSearchMatch>();
        }

        var normalizedSearchLines = searchLines.Select(NormalizeLineForMatch).ToArray();
        var startIndex = Math.Max(0, scope.StartLine - fileBaseLine);
        var endIndex = Math.Min(working.Count - 1, scope.EndLine - fileBaseLine);
        // No match is possible when the boundary is empty or holds fewer lines than the search.
        if (endIndex < startIndex || searchLines.Count > (endIndex - startIndex + 1))
        {
            return Array.Empty<NormalizedSearchMatch>();
        }

        var matches = new List<NormalizedSearchMatch>();
        // Slides a window the size of the search over each start index that leaves room for the
        // whole search inside the boundary.
        for (var candidateIndex = startIndex; candidateIndex <= endIndex - searchLines.Count + 1; candidateIndex++)
        {
            var isMatch = true;
            for (var offset = 0; offset < normalizedSearchLines.Length; offset++)
            {
                if (!string.Equals(NormalizeLineForMatch(working[candidateIndex + offset]), normalizedSearchLines[offset], StringComparison.Ordinal))
                {
                    isMatch = false;
                    break;
                }
            }

            if (isMatch)
            {
                matches.Add(new NormalizedSearchMatch(fileBaseLine + candidateIndex, searchLines.Count));
            }
        }

        return matches;
    }

    private static ExactSearchMatch CreateExactSearchMatch(string workingText, string search, int startIndex, int fileBaseLine)
    {
        var startLine = fileBaseLine + CountNewlines(workingText[..startIndex]);
        // The end line counts the newlines inside the search, so a search ending with "\n" is
        // treated as reaching the following line.
        var endLine = startLine + CountNewlines(search);
        return new ExactSearchMatch(startIndex, startLine, endLine);
    }

    private static IEnumerable<int> FindAllIndexes(string text, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            yield break;
        }

        var searchStart = 0;
        // Advances one character past each hit, so overlapping occurrences are all reported; an
        // empty value yields nothing.
        while (searchStart <= text.Length - value.Length)
        {
            var matchIndex = text.IndexOf(value, searchStart, StringComparison.Ordinal);
            if (matchIndex < 0)
            {
                yield break;
            }

            yield return matchIndex;
            searchStart = matchIndex + 1;
        }
    }

    private static int CountNewlines(string value)
    {
        var count = 0;
        foreach (var c in value)
        {
            if (c == '\n')
            {
                count++;
            }
        }

        return count;
    }

    private static string NormalizeLineEndings(string value)
    {
        return ModifyEditContentPolicy.NormalizeLineEndings(value);
    }

    private static IReadOnlyList<string> SplitLines(string content)
    {
        return ModifyEditContentPolicy.SplitLines(content);
    }

    private static string JoinLines(IReadOnlyList<string> lines)
    {
        return string.Join('\n', lines);
    }

    private static string NormalizePath(string path)
    {
        // Only backslashes and outer spaces are normalized here; case differences are handled by
        // the caller's comparison.
        return path.Replace('\\', '/').Trim();
    }

    /// <summary>
    /// Builds the diagnostic text used in failure messages: the target path, or "&lt;missing&gt;",
    /// and a shortened form of the search.
    /// </summary>
    private static string FormatEditTarget(ModifyEdit edit)
    {
        if (string.IsNullOrWhiteSpace(edit.Search))
        {
            return $"path={edit.TargetPath ?? "<missing>"} search=<missing>";
        }

        return $"path={edit.TargetPath ?? "<missing>"} search={CreateEditIdentifier(edit.Search)}";
    }

    private static string CreateEditIdentifier(string search)
    {
        // Line breaks become spaces and all whitespace runs collapse, then the text is cut to 80
        // characters; a three-line search thus turns into one readable line.
        var normalized = NormalizeWhitespace((search ?? string.Empty).Replace('\n', ' ').Replace('\r', ' '));
        return normalized.Length <= 80 ? normalized : normalized[..80];
    }

    private static string NormalizeWhitespace(string value)
    {
        // Splitting on a null separator array splits on every Unicode whitespace character, so "
        // int  x =\t1; " becomes "int x = 1;".
        return string.Join(' ', (value ?? string.Empty).Trim().Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
    }

    private static string NormalizeLineForMatch(string value)
    {
        return NormalizeWhitespace(value ?? string.Empty);
    }

    /// <summary>
    /// Check whether search and replace are identical and the search, ignoring whitespace
    /// and surrounding blank lines, already covers the whole boundary (no-op).
    /// </summary>
    private static bool IsBoundaryEquivalentNoOp(string search, string replace, IReadOnlyList<string> working, AnchorScope scope, int fileBaseLine)
    {
        // First check if search and replace are identical
        var normalizedSearch = SplitLines(search);
        var normalizedReplace = SplitLines(replace);
        if (!normalizedSearch.SequenceEqual(normalizedReplace, StringComparer.Ordinal))
        {
            return false;
        }

        var startIndex = Math.Max(0, scope.StartLine - fileBaseLine);
        var endIndex = Math.Min(working.Count - 1, scope.EndLine - fileBaseLine);
        if (endIndex < startIndex)
        {
            return false;
        }

        // Compare the boundary lines with the search lines
        var workingLines = working.Skip(startIndex).Take(endIndex - startIndex + 1).ToArray();
        var searchLines = TrimBoundaryEmptyLines(normalizedSearch);
        var workingTrimmed = TrimBoundaryEmptyLines(workingLines);
        // A search that is blank after trimming never counts as a no-op, and the line counts must
        // agree once blank edge lines are dropped.
        if (searchLines.Count == 0 || searchLines.Count != workingTrimmed.Count)
        {
            return false;
        }

        for (var i = 0; i < searchLines.Count; i++)
        {
            if (!string.Equals(NormalizeLineForMatch(searchLines[i]), NormalizeLineForMatch(workingTrimmed[i]), StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns a new array without leading and trailing blank lines; all-blank or empty input gives
    /// an empty array.
    /// </summary>
    private static IReadOnlyList<string> TrimBoundaryEmptyLines(IReadOnlyList<string> lines)
    {
        var start = 0;
        var end = lines.Count - 1;
        while (start <= end && string.IsNullOrWhiteSpace(lines[start]))
        {
            start++;
        }

        while (end >= start && string.IsNullOrWhiteSpace(lines[end]))
        {
            end--;
        }

        if (start > end)
        {
            return Array.Empty<string>();
        }

        var result = new string[end - start + 1];
        for (var i = 0; i < result.Length; i++)
        {
            result[i] = lines[start + i];
        }

        return result;
    }

    /// <summary>
    /// Character offsets into the joined text, with EndIndex exclusive, plus the absolute first and
    /// last lines of the match.
    /// </summary>
    private readonly record struct ReflowedSearchMatch(int StartIndex, int EndIndex, int StartLine, int EndLine);

    /// <summary>
    /// On failure, UpdatedLines is the unchanged input, so callers never need to tell a partial
    /// edit apart.
    /// </summary>
    private readonly record struct EditApplyResult(
        bool Succeeded,
        IReadOnlyList<string> UpdatedLines,
        bool Changed,
        int AppliedOperationCount,
        bool UsedNormalizedFallback,
        int StartLine,
        int EndLine,
        string? FailureReason,
        string? FailureDiagnostic);

    /// <summary>
    /// StartIndex is a character offset into the "\n"-joined text; the lines are absolute and
    /// inclusive.
    /// </summary>
    private readonly record struct ExactSearchMatch(int StartIndex, int StartLine, int EndLine);

    /// <summary>
    /// StartLine is absolute; LineCount equals the number of search lines.
    /// </summary>
    private readonly record struct NormalizedSearchMatch(int StartLine, int LineCount);

    private readonly record struct PlaceholderSearchMatch(
        int StartIndex,
        int LineCount,
        IReadOnlyList<IReadOnlyList<string>> Captures);

    /// <summary>
    /// EditIndex is zero-based within the batch; messages add one. The lines form an inclusive
    /// absolute range in the original file.
    /// </summary>
    private readonly record struct ResolvedEditRange(int EditIndex, int StartLine, int EndLine, string Search);

    private readonly record struct EditPreflightResult(bool Succeeded, string? FailureReason, string? FailureDiagnostic)
    {
        public static EditPreflightResult Success() => new(true, null, null);

        public static EditPreflightResult Fail(string reason, string diagnostic) => new(false, reason, diagnostic);
    }

    /// <summary>
    /// Locates each edit independently on the original lines with the same tiers and ambiguity
    /// rules used when applying, then checks every pair for shared lines or nested search text.
    /// Failing here means no edit is applied.
    /// </summary>
    private static EditPreflightResult ValidateAtomicNonOverlappingEdits(
        IReadOnlyList<string> originalFileLines,
        AnchorScope scope,
        int fileBaseLine,
        IReadOnlyList<ModifyEdit> edits)
    {
        var resolvedRanges = new List<ResolvedEditRange>();

        for (var i = 0; i < edits.Count; i++)
        {
            var edit = edits[i];
            var search = NormalizeLineEndings(edit.Search ?? string.Empty);
            var replace = NormalizeLineEndings(edit.Replace ?? string.Empty);

            // Blank searches are left for Apply to reject with its own message.
            if (string.IsNullOrWhiteSpace(search))
            {
                continue;
            }

            // Check for no-op edits (search == replace)
            if (string.Equals(search, replace, StringComparison.Ordinal))
            {
                return EditPreflightResult.Fail(
                    $"Edit {i + 1} is a no-op.",
                    FormatEditTarget(edit));
            }

            // Resolve the search to exact location in original file
            var exactMatches = FindExactMatches(originalFileLines, search, scope, fileBaseLine);
            if (exactMatches.Count == 1)
            {
                resolvedRanges.Add(new ResolvedEditRange(i, exactMatches[0].StartLine, exactMatches[0].EndLine, search));
                continue;
            }

            if (exactMatches.Count > 1)
            {
                return EditPreflightResult.Fail(
                    $"Edit {i + 1} search block matched multiple locations.",
                    FormatEditTarget(edit));
            }

            // Try normalized match
            var normalizedMatches = FindNormalizedMatches(originalFileLines, search, scope, fileBaseLine);
            if (normalizedMatches.Count == 1)
            {
                // A normalized match covers whole lines, so its last line is the start plus the
                // line count minus one.
                resolvedRanges.Add(new ResolvedEditRange(i, normalizedMatches[0].StartLine, normalizedMatches[0].StartLine + normalizedMatches[0].LineCount - 1, search));
                continue;
            }

            if (normalizedMatches.Count > 1)
            {
                return EditPreflightResult.Fail(
                    $"Edit {i + 1} normalized search block matched multiple locations.",
                    FormatEditTarget(edit));
            }

            // Try reflowed match (ignoring whitespace differences)
            var reflowedMatches = FindReflowedMatches(originalFileLines, search, scope, fileBaseLine);
            if (reflowedMatches.Count == 1)
            {
                resolvedRanges.Add(new ResolvedEditRange(i, reflowedMatches[0].StartLine, reflowedMatches[0].EndLine, search));
                continue;
            }

            if (reflowedMatches.Count > 1)
            {
                return EditPreflightResult.Fail(
                    $"Edit {i + 1} search block matched multiple locations once formatting was ignored.",
                    FormatEditTarget(edit));
            }

            return EditPreflightResult.Fail(
                $"Edit {i + 1} search block was not found in the original file.",
                FormatEditTarget(edit));
        }

        // Check for overlapping edit ranges
        for (var i = 0; i < resolvedRanges.Count; i++)
        {
            for (var j = i + 1; j < resolvedRanges.Count; j++)
            {
                var left = resolvedRanges[i];
                var right = resolvedRanges[j];
                if (RangesOverlap(left, right))
                {
                    return EditPreflightResult.Fail(
                        $"Edit {left.EditIndex + 1} overlaps edit {right.EditIndex + 1}. Split broad edits into independent localized edits.",
                        $"edit{left.EditIndex + 1}=lines {left.StartLine}-{left.EndLine}; edit{right.EditIndex + 1}=lines {right.StartLine}-{right.EndLine}");
                }

                // Also check for nested searches (one search contains the other)
                if (left.Search.Contains(right.Search, StringComparison.Ordinal) ||
                    right.Search.Contains(left.Search, StringComparison.Ordinal))
                {
                    return EditPreflightResult.Fail(
                        $"Edit {left.EditIndex + 1} and edit {right.EditIndex + 1} are nested. One search block contains the other.",
                        "Nested search blocks are invalid for multi-edit responses.");
                }
            }
        }

        return EditPreflightResult.Success();
    }

    private static bool RangesOverlap(ResolvedEditRange left, ResolvedEditRange right)
    {
        // Both ranges are closed intervals; sharing a single line is enough to overlap.
        return left.StartLine <= right.EndLine && right.StartLine <= left.EndLine;
    }

    /// <summary>
    /// Builds the batch failure: a copy of the original lines, nothing applied, no strategy label,
    /// confidence zero, and the given boundary end alongside the reason and diagnostic.
    /// </summary>
    private static AnchorModificationResult Fail(IReadOnlyList<string> originalFileLines, AnchorScope scope, string reason, string diagnostic)
    {
        return new AnchorModificationResult(
            false,
            originalFileLines.ToArray(),
            0,
            Array.Empty<AppliedAnchorEdit>(),
            Array.Empty<string>(),
            null,
            false,
            0,
            scope.EndLine,
            reason,
            diagnostic);
    }
}
