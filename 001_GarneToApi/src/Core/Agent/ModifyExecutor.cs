/*
 * Checks and resolves model-proposed text edits for Modify runs. Size, fence and placeholder tests
 * flag content that is too large, looks like a whole file, or abbreviates code.
 * TryResolvePlaceholderEdit lets a search block elide source with lines such as '// ...'. The
 * pattern is validated and then matched with backtracking against the locked snippet, capturing
 * each elided run. The replace text's placeholders are then filled from those captures in order,
 * with line endings normalized to '\n' before any line comparison.
 */
using System.Text.Json;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

internal static class ModifyEditContentPolicy
{
    /// <summary>
    /// Limits are inclusive: 260 lines or 24,000 characters still pass, while 261 lines or 24,001
    /// characters count as oversized.
    /// </summary>
    public const int MaxPatchEditLines = 260;
    public const int MaxPatchEditChars = 24_000;

    public static bool LooksLikeOversizedPatchContent(string? content)
    {
        var normalized = content ?? string.Empty;
        return normalized.Length > MaxPatchEditChars
               || CountLines(normalized) > MaxPatchEditLines;
    }

    /// <summary>
    /// Both tests must hold: a name such as 'newContent' or 'updatedFile', and an oversized value;
    /// a 300-line 'path' value is not flagged.
    /// </summary>
    public static bool LooksLikeFullFilePayloadProperty(string propertyName, string? value)
    {
        if (!propertyName.Contains("content", StringComparison.OrdinalIgnoreCase)
            && !propertyName.Contains("code", StringComparison.OrdinalIgnoreCase)
            && !propertyName.Contains("file", StringComparison.OrdinalIgnoreCase)
            && !propertyName.Contains("updated", StringComparison.OrdinalIgnoreCase)
            && !propertyName.Contains("replacement", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return LooksLikeOversizedPatchContent(value);
    }

    public static bool ContainsMarkdownFence(string? content)
        => (content ?? string.Empty).Contains("```", StringComparison.Ordinal);

    public static bool ContainsPlaceholderAbbreviation(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        foreach (var line in SplitLines(content))
        {
            if (IsPlaceholderLine(line))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resolves a compact placeholder edit against locked source and materializes the full replacement
    /// only after validation. Plain edits, including full replacement, pass through unchanged.
    /// </summary>
    public static bool TryResolvePlaceholderEdit(
        ModifyEdit edit,
        string sourceSnippet,
        out string resolvedSearch,
        out string resolvedReplace,
        out string? error)
    {
        // Plain edits get these defaults, with CRLF and CR turned into LF and nothing else
        // changed.
        resolvedSearch = NormalizeLineEndings(edit.Search ?? string.Empty);
        resolvedReplace = NormalizeLineEndings(edit.Replace ?? string.Empty);
        error = null;

        var searchHasPlaceholder = ContainsPlaceholderAbbreviation(edit.Search);
        var replaceHasPlaceholder = ContainsPlaceholderAbbreviation(edit.Replace);
        if (!searchHasPlaceholder && !replaceHasPlaceholder)
        {
            return true;
        }

        // Placeholders in replace need captures, which only a placeholder search produces.
        // Placeholders only in search are allowed, and the elided lines are then dropped from the
        // result.
        if (!searchHasPlaceholder && replaceHasPlaceholder)
        {
            error = "Replace contains placeholder lines but search does not provide omitted-code anchors.";
            return false;
        }

        var sourceLines = SplitLines(sourceSnippet);
        var patternLines = SplitLines(edit.Search ?? string.Empty);
        if (!ValidatePlaceholderPattern(patternLines, out error))
        {
            return false;
        }

        // Full consumption means the pattern must cover the snippet from first to last line: for
        // example, search 'a\n// ...\nd' against 'a\nb\nc\nd' captures ['b','c'].
        if (!TryMatchPattern(patternLines, sourceLines, sourceStartIndex: 0, requireFullSourceConsumption: true, out var resolution))
        {
            error ??= "Search placeholder pattern could not be resolved against the locked target snippet.";
            return false;
        }

        // The resolved search is the literal snippet rather than the compact pattern, so later
        // matching sees real source text.
        resolvedSearch = NormalizeLineEndings(sourceSnippet);
        // Continuing the example, replace 'a2\n// ...\nd' becomes 'a2\nb\nc\nd'.
        if (replaceHasPlaceholder
            && !TryMaterializePlaceholderReplace(edit.Replace ?? string.Empty, resolution.Captures, out resolvedReplace, out error))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Matches a compact search pattern against original source lines. Each placeholder must be surrounded
    /// by concrete lines and consumes zero or more original source lines as a capture.
    /// </summary>
    public static bool TryMatchPattern(
        IReadOnlyList<string> patternLines,
        IReadOnlyList<string> sourceLines,
        int sourceStartIndex,
        bool requireFullSourceConsumption,
        out PlaceholderPatternResolution resolution)
    {
        // Validating here as well means callers of this public overload get the anchor rules
        // without going through TryResolvePlaceholderEdit.
        if (!ValidatePlaceholderPattern(patternLines, out _))
        {
            resolution = default;
            return false;
        }

        var captures = new List<string[]>();
        if (!TryMatchPattern(
                patternLines,
                patternIndex: 0,
                sourceLines,
                sourceIndex: sourceStartIndex,
                requireFullSourceConsumption,
                captures,
                out var matchedLineCount))
        {
            resolution = default;
            return false;
        }

        // MatchedLineCount is the source index just past the match, which equals the number of
        // matched lines only when sourceStartIndex is 0.
        resolution = new PlaceholderPatternResolution(
            matchedLineCount,
            captures.Select(capture => (IReadOnlyList<string>)capture).ToArray());
        return true;
    }

    public static bool IsPlaceholderLine(string? value) =>
        (value ?? string.Empty).Trim() is "// ..." or "//..." or "/* ... */" or "/*...*/" or "...";

    public static string NormalizeLineEndings(string? value) =>
        (value ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal);

    /// <summary>
    /// One trailing newline is dropped, so 'a\n' gives ['a'] and '\n' gives an empty list, while
    /// 'a\n\n' keeps one empty last line.
    /// </summary>
    public static IReadOnlyList<string> SplitLines(string? content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return [];
        }

        var normalized = NormalizeLineEndings(content);
        if (normalized.EndsWith('\n'))
        {
            normalized = normalized[..^1];
        }

        return normalized.Length == 0
            ? []
            : normalized.Split('\n');
    }

    /// <summary>
    /// Counts '\n' plus one without dropping a trailing newline, so 'a\n' counts as 2 lines while
    /// SplitLines yields 1.
    /// </summary>
    public static int CountLines(string? content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return 0;
        }

        var count = 1;
        foreach (var character in content)
        {
            if (character == '\n')
            {
                count++;
            }
        }

        return count;
    }

    private static bool ValidatePlaceholderPattern(IReadOnlyList<string> patternLines, out string? error)
    {
        error = null;
        if (!patternLines.Any(IsPlaceholderLine))
        {
            return true;
        }

        if (patternLines.Count == 0)
        {
            error = "Placeholder pattern is empty.";
            return false;
        }

        // Concrete lines on both sides of each placeholder give every capture fixed anchors, and
        // adjacent captures with no line between them are rejected.
        if (IsPlaceholderLine(patternLines[0]) || IsPlaceholderLine(patternLines[^1]))
        {
            error = "Placeholder lines must be surrounded by concrete code and cannot be the first or last line of the search block.";
            return false;
        }

        for (var index = 1; index < patternLines.Count; index++)
        {
            if (IsPlaceholderLine(patternLines[index]) && IsPlaceholderLine(patternLines[index - 1]))
            {
                error = "Consecutive placeholder lines are not supported.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Placeholders are filled left to right, one capture each, and captures left after the last
    /// placeholder are not emitted; output is joined with '\n' with no trailing newline.
    /// </summary>
    public static bool TryMaterializePlaceholderReplace(
        string replace,
        IReadOnlyList<IReadOnlyList<string>> captures,
        out string materializedReplace,
        out string? error)
    {
        error = null;
        var replaceLines = SplitLines(replace);
        var output = new List<string>(replaceLines.Count);
        var captureIndex = 0;
        foreach (var line in replaceLines)
        {
            if (!IsPlaceholderLine(line))
            {
                output.Add(line);
                continue;
            }

            if (captureIndex >= captures.Count)
            {
                error = "Replace contains more placeholder lines than search could resolve.";
                materializedReplace = string.Empty;
                return false;
            }

            output.AddRange(captures[captureIndex]);
            captureIndex++;
        }

        materializedReplace = string.Join("\n", output);
        return true;
    }

    /// <summary>
    /// Concrete lines must match exactly, ordinal and untrimmed. A placeholder tries the shortest
    /// capture first and grows it one line at a time until the rest of the pattern matches.
    /// </summary>
    private static bool TryMatchPattern(
        IReadOnlyList<string> patternLines,
        int patternIndex,
        IReadOnlyList<string> sourceLines,
        int sourceIndex,
        bool requireFullSourceConsumption,
        List<string[]> captures,
        out int matchedLineCount)
    {
        // Once the pattern is exhausted, full consumption requires every source line to be used;
        // otherwise success reports the current source index.
        if (patternIndex >= patternLines.Count)
        {
            if (requireFullSourceConsumption && sourceIndex != sourceLines.Count)
            {
                matchedLineCount = 0;
                return false;
            }

            matchedLineCount = sourceIndex;
            return true;
        }

        if (sourceIndex > sourceLines.Count)
        {
            matchedLineCount = 0;
            return false;
        }

        var patternLine = patternLines[patternIndex];
        if (!IsPlaceholderLine(patternLine))
        {
            if (sourceIndex >= sourceLines.Count
                || !string.Equals(patternLine, sourceLines[sourceIndex], StringComparison.Ordinal))
            {
                matchedLineCount = 0;
                return false;
            }

            return TryMatchPattern(
                patternLines,
                patternIndex + 1,
                sourceLines,
                sourceIndex + 1,
                requireFullSourceConsumption,
                captures,
                out matchedLineCount);
        }

        var maxCaptureEnd = requireFullSourceConsumption ? sourceLines.Count : sourceLines.Count;
        // When captureEnd equals sourceIndex the capture is empty, so '// ...' may stand for zero
        // lines.
        for (var captureEnd = sourceIndex; captureEnd <= maxCaptureEnd; captureEnd++)
        {
            captures.Add(sourceLines.Skip(sourceIndex).Take(captureEnd - sourceIndex).ToArray());
            if (TryMatchPattern(
                    patternLines,
                    patternIndex + 1,
                    sourceLines,
                    captureEnd,
                    requireFullSourceConsumption,
                    captures,
                    out matchedLineCount))
            {
                return true;
            }

            // The failed capture is popped so the captures list stays in step with the
            // placeholders matched so far.
            captures.RemoveAt(captures.Count - 1);
        }

        matchedLineCount = 0;
        return false;
    }
}

/// <summary>
/// Result of a successful match: the end index, plus one capture list per search placeholder in
/// pattern order.
/// </summary>
internal readonly record struct PlaceholderPatternResolution(
    int MatchedLineCount,
    IReadOnlyList<IReadOnlyList<string>> Captures);
