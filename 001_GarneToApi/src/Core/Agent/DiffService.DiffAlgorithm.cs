/*
 * Turns a Myers edit trace into numbered Equal, Delete and Insert operations and renders hunks as
 * unified-diff text. It also holds helpers that rank and size context sections, pick a single
 * method-like member, decide whether a whole-file rewrite is allowed, and split content into lines
 * compared without trailing spaces or tabs. NormalizePath and the segment-suffix comparison in
 * ArePathsEquivalent feed two resolvers. ResolveCanonicalTargetPath maps a request to a
 * repository-relative path. TryResolveAbsoluteTargetPath maps it to an existing file under the
 * repository root through ordered fallbacks that end in file-system searches.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Repository;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Service responsible for producing reliable, minimal unified diffs.
/// </summary>
public sealed partial class DiffService : IDiffService
{
    /// <summary>
    /// Matches one ASCII identifier, a letter or underscore followed by letters, digits or
    /// underscores: "_x1" matches whole, while in "1x" only "x" matches.
    /// </summary>
    private static readonly Regex IdentifierPattern = new("[A-Za-z_][A-Za-z0-9_]*", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // ---------------------------------------------------------------------
    // Core diff algorithm.
    //
    // The objective is a minimal, correct unified diff:
    //   * Build a single edit script over the full line streams via greedy Myers SES.
    //   * Lay the script out as Equal / Delete / Insert operations and number
    //     them from the supplied base line.
    // ---------------------------------------------------------------------

    private static List<DiffOperation> BacktrackOperations(
        IReadOnlyList<Dictionary<int, int>> trace,
        IReadOnlyList<ComparableLine> originalLines,
        IReadOnlyList<ComparableLine> updatedLines,
        int baseLine)
    {
        // Walks the trace from the end of both line lists back to their start, emitting operations
        // in reverse. trace[d] maps each diagonal to the furthest original index reached with d
        // edits, so each depth above zero yields one run of equal lines plus exactly one Insert or
        // Delete. The capacity covers the worst case of every line deleted and every line
        // inserted.
        var operations = new List<DiffOperation>(originalLines.Count + updatedLines.Count);
        // Indices count lines not yet emitted, so index - 1 is the line about to be emitted.
        var originalIndex = originalLines.Count;
        var updatedIndex = updatedLines.Count;

        for (var depth = trace.Count - 1; depth > 0; depth--)
        {
            var previous = trace[depth - 1];
            // Diagonal k = x - y; e.g. 5 original and 3 updated lines consumed lies on diagonal 2.
            var diagonal = originalIndex - updatedIndex;
            // The step into this depth was downward, an insert from diagonal k+1, when k is
            // -depth, because k-1 lies outside the previous depth's range. It was also downward
            // when k is not +depth and k+1 had reached further than k-1. Otherwise it was
            // rightward, a delete from k-1.
            var moveDown = diagonal == -depth || (diagonal != depth && GetFrontier(previous, diagonal - 1) < GetFrontier(previous, diagonal + 1));
            var prevDiagonal = moveDown ? diagonal + 1 : diagonal - 1;
            // This is the previous depth's end point: x is read from the frontier and y = x - k,
            // so frontier 4 on diagonal 1 gives (4, 3).
            var prevFrontier = GetFrontier(previous, prevDiagonal);
            var prevUpdatedIndex = prevFrontier - prevDiagonal;

            // Lines walked diagonally after the edit were matched, so they are emitted as Equal,
            // backwards, down to the point just after the edit.
            while (originalIndex > prevFrontier && updatedIndex > prevUpdatedIndex)
            {
                operations.Add(new DiffOperation(DiffOperationKind.Equal, originalLines[originalIndex - 1].Display, 0, 0));
                originalIndex--;
                updatedIndex--;
            }

            // If x already equals the previous x, the move was vertical and consumed an updated
            // line (Insert). Otherwise it was horizontal and consumed an original line (Delete).
            if (originalIndex == prevFrontier)
            {
                operations.Add(new DiffOperation(DiffOperationKind.Insert, updatedLines[updatedIndex - 1].Display, 0, 0));
                updatedIndex--;
            }
            else
            {
                operations.Add(new DiffOperation(DiffOperationKind.Delete, originalLines[originalIndex - 1].Display, 0, 0));
                originalIndex--;
            }
        }

        // Depth 0 holds no edits, so whatever remains at the start is the common prefix of both
        // lists.
        while (originalIndex > 0 && updatedIndex > 0)
        {
            operations.Add(new DiffOperation(DiffOperationKind.Equal, originalLines[originalIndex - 1].Display, 0, 0));
            originalIndex--;
            updatedIndex--;
        }

        // The equal loop stops once either index is zero, so at most one of the next two loops
        // runs, emitting leftover original lines as Delete or leftover updated lines as Insert.
        while (originalIndex > 0)
        {
            operations.Add(new DiffOperation(DiffOperationKind.Delete, originalLines[originalIndex - 1].Display, 0, 0));
            originalIndex--;
        }

        while (updatedIndex > 0)
        {
            operations.Add(new DiffOperation(DiffOperationKind.Insert, updatedLines[updatedIndex - 1].Display, 0, 0));
            updatedIndex--;
        }

        // Operations were collected end-first; reversing restores file order before numbering.
        operations.Reverse();
        // Equal advances both counters, Delete only the old one and Insert only the new one, and
        // each operation takes the values before its own advance. With baseLine 1, the sequence
        // Equal, Delete, Insert, Equal gets old/new starts 1/1, 2/2, 3/2 and 3/3.
        var oldLine = baseLine;
        var newLine = baseLine;
        for (var i = 0; i < operations.Count; i++)
        {
            var operation = operations[i];
            // Kinds other than the three keep the zero starts they were created with.
            operations[i] = operation.Kind switch
            {
                DiffOperationKind.Equal => operation with { OldStart = oldLine++, NewStart = newLine++ },
                DiffOperationKind.Delete => operation with { OldStart = oldLine++, NewStart = newLine },
                DiffOperationKind.Insert => operation with { OldStart = oldLine, NewStart = newLine++ },
                _ => operation,
            };
        }

        return operations;
    }

    /// <summary>
    /// A diagonal missing from a depth's map reads as frontier 0, which covers the start point and
    /// diagonals that depth did not reach.
    /// </summary>
    private static int GetFrontier(IReadOnlyDictionary<int, int> frontier, int diagonal)
    {
        return frontier.TryGetValue(diagonal, out var value) ? value : 0;
    }

    /// <summary>
    /// Writes a/ and b/ headers with the same path, then for each hunk an "@@ -oldStart,oldCount
    /// +newStart,newCount @@" line followed by its lines copied as given, each ending in "\n". For
    /// example, old start 3, count 2 and new start 3, count 4 render as "@@ -3,2 +3,4 @@".
    /// </summary>
    private static string BuildUnifiedDiff(
        string targetPath,
        IReadOnlyList<UnifiedDiffHunk> hunks)
    {
        var builder = new StringBuilder();
        builder.Append("--- a/").Append(targetPath).Append('\n');
        builder.Append("+++ b/").Append(targetPath).Append('\n');

        foreach (var hunk in hunks)
        {
            builder.Append("@@ -")
                .Append(hunk.OldStart)
                .Append(',')
                .Append(hunk.OldCount)
                .Append(" +")
                .Append(hunk.NewStart)
                .Append(',')
                .Append(hunk.NewCount)
                .Append(" @@\n");

            foreach (var line in hunk.Lines)
            {
                builder.Append(line).Append('\n');
            }
        }

        // TrimEnd removes every trailing newline, including those of empty final lines, so the
        // text never ends in "\n". With no hunks, only the two header lines remain.
        return builder.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// Purpose is lowered with the invariant culture before matching, so case does not matter. Any
    /// unlisted purpose, including null, gets 10, which is above every listed rank.
    /// </summary>
    private static int GetSourceSectionRank(CodeContextSection section)
    {
        return (section.Purpose ?? string.Empty).ToLowerInvariant() switch
        {
            "selected_code" => 0,
            "nearest_function" => 1,
            "mentioned_file_plan" => 2,
            "plan_step_file" => 3,
            "mentioned_file" => 4,
            "cursor_window" => 5,
            _ => 10
        };
    }

    /// <summary>
    /// File-level ranking knows only three purposes and puts plan_step_file first; selected_code
    /// and all others fall to 10.
    /// </summary>
    private static int GetFileSectionRank(CodeContextSection section)
    {
        return (section.Purpose ?? string.Empty).ToLowerInvariant() switch
        {
            "plan_step_file" => 0,
            "mentioned_file" => 1,
            "mentioned_file_plan" => 2,
            _ => 10
        };
    }

    private static int GetSectionLength(CodeContextSection section)
    {
        if (section.StartLine.HasValue && section.EndLine.HasValue)
        {
            return Math.Max(1, section.EndLine.Value - section.StartLine.Value + 1);
        }

        return CountLines(section.Content);
    }

    /// <summary>
    /// Counts lines after turning CRLF into LF and dropping one trailing newline. So "a\nb\n" and
    /// "a\n\n" both give 2, while "\n", empty or null give 0. A lone "\r" is not treated as a
    /// break.
    /// </summary>
    private static int CountLines(string content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return 0;
        }

        var normalized = content.Replace("\r\n", "\n", StringComparison.Ordinal);
        if (normalized.EndsWith('\n'))
        {
            normalized = normalized[..^1];
        }

        return normalized.Length == 0
            ? 0
            : normalized.Split('\n').Length;
    }

    /// <summary>
    /// A section with only one bound set is neither whole-file here nor accepted by
    /// ResolveSectionTargetMember.
    /// </summary>
    private static bool IsWholeFileSection(CodeContextSection section)
    {
        return !section.StartLine.HasValue && !section.EndLine.HasValue;
    }

    /// <summary>
    /// Both bounds are required, and a member must span exactly the section's range with a
    /// method-like kind. Distinct merges repeated entries under ResolvedMember's equality. A result
    /// is returned only when exactly one candidate remains; zero or several give null.
    /// </summary>
    private static ResolvedMember? ResolveSectionTargetMember(CodeContextSection section)
    {
        if (section.StartLine is not int startLine || section.EndLine is not int endLine)
        {
            return null;
        }

        // member.StartLine!.Value cannot fail here, because the range filter already matched the
        // section's non-null bounds.
        var matches = section.Members
            .Where(member => IsStructuredMemberTarget(member.Kind))
            .Where(member => member.StartLine == section.StartLine && member.EndLine == section.EndLine)
            .Select(member => new ResolvedMember(member.Name, member.Kind, member.StartLine!.Value, member.EndLine!.Value))
            .Distinct()
            .ToArray();

        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Works like the range-based lookup but ignores position; missing start or end lines become 0
    /// before duplicates are merged.
    /// </summary>
    private static ResolvedMember? ResolveSingleStructuredMember(IReadOnlyList<CodeContextMember> members)
    {
        var matches = members
            .Where(member => IsStructuredMemberTarget(member.Kind))
            .Select(member => new ResolvedMember(member.Name, member.Kind, member.StartLine.GetValueOrDefault(), member.EndLine.GetValueOrDefault()))
            .Distinct()
            .ToArray();

        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Kind is matched case-insensitively against method, function and constructor; any other kind,
    /// such as a property, is not a target.
    /// </summary>
    private static bool IsStructuredMemberTarget(string kind)
    {
        return string.Equals(kind, "method", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "function", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "constructor", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims the value and collapses each whitespace run, tabs and newlines included, to one space:
    /// "  int   x =\t1; " becomes "int x = 1;".
    /// </summary>
    private static string NormalizeStructureLine(string value)
    {
        return Regex.Replace(value.Trim(), "\\s+", " ");
    }

    /// <summary>
    /// Checks in order the explicit flag, then a non-code target (TargetPath before OutputPath),
    /// then phrases in the objective; the first that holds returns true.
    /// </summary>
    private static bool AllowsWholeFileRewrite(AgentIntent intent)
    {
        if (intent.WholeFileRewriteAuthorized)
        {
            return true;
        }

        // Non-code documents are authored as whole files, so the whole-file
        // path is treated as authorized for them.
        var targetPath = intent.TargetPath ?? intent.OutputPath;
        if (!string.IsNullOrWhiteSpace(targetPath) && Executor.IsNonCodeFile(targetPath))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(intent.Objective))
        {
            return false;
        }

        var objective = intent.Objective;
        // These are case-insensitive substring tests, not whole-word ones: "Rewrite the parser"
        // qualifies, as does any objective containing one of these phrases anywhere.
        return objective.Contains("rewrite", StringComparison.OrdinalIgnoreCase)
            || objective.Contains("replace the entire", StringComparison.OrdinalIgnoreCase)
            || objective.Contains("replace entire", StringComparison.OrdinalIgnoreCase)
            || objective.Contains("full file", StringComparison.OrdinalIgnoreCase)
            || objective.Contains("whole file", StringComparison.OrdinalIgnoreCase)
            || objective.Contains("entire file", StringComparison.OrdinalIgnoreCase)
            || objective.Contains("from scratch", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Escapes the token so characters such as "." match literally, then requires word boundaries
    /// on both sides, ignoring case: "log" is found in "Log it" but not in "logger".
    /// </summary>
    private static bool ContainsWholeWord(string input, string token)
    {
        return Regex.IsMatch(input, $@"\b{Regex.Escape(token)}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Splits content the same way CountLines does, so "a\nb\n" and "a\nb" both give two lines. The
    /// comparable form drops trailing spaces and tabs, while the display form keeps them unless
    /// trimDisplayTrailingWhitespace is set: "x  " gives display "x  " and comparable "x".
    /// </summary>
    private static List<ComparableLine> CreateComparableLines(string content, bool trimDisplayTrailingWhitespace = false)
    {
        if (string.IsNullOrEmpty(content))
        {
            return [];
        }

        var normalized = content.Replace("\r\n", "\n", StringComparison.Ordinal);
        if (normalized.EndsWith('\n'))
        {
            normalized = normalized[..^1];
        }

        if (normalized.Length == 0)
        {
            return [];
        }

        return normalized
            .Split('\n')
            .Select(line =>
            {
                var comparable = line.TrimEnd([' ', '\t']);
                var display = trimDisplayTrailingWhitespace ? comparable : line;
                return new ComparableLine(display, comparable);
            })
            .ToList();
    }

    /// <summary>
    /// Compares display text ordinally, not the comparable form, so lines that differ only in
    /// trailing whitespace count as different unless they were built with trimmed display.
    /// </summary>
    private static bool LinesEqual(IReadOnlyList<ComparableLine> originalLines, IReadOnlyList<ComparableLine> updatedLines)
    {
        if (originalLines.Count != updatedLines.Count)
        {
            return false;
        }

        for (var index = 0; index < originalLines.Count; index++)
        {
            if (!string.Equals(originalLines[index].Display, updatedLines[index].Display, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Joins display lines with LF and no trailing newline, the layout CreateComparableLines
    /// splits; CRLF endings and a final newline from the source are not restored.
    /// </summary>
    private static string JoinLines(IReadOnlyList<ComparableLine> lines)
    {
        return string.Join('\n', lines.Select(line => line.Display));
    }

    // ---- tiny utility helpers ------------------------------------------------

    private static int CountChar(string value, char target)
    {
        // Counts exact char matches; "a/b/c" with '/' gives 2.
        var count = 0;
        foreach (var ch in value)
        {
            if (ch == target)
            {
                count++;
            }
        }
        return count;
    }

    private static string? NormalizePath(string? path)
    {
        // Blank input yields null. Backslashes become slashes before the single "./" strip, so
        // ".\src//Core\A.cs" ends up as "src/Core/A.cs".
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var normalized = path.Trim().Replace('\\', '/');
        if (normalized.StartsWith("./", StringComparison.Ordinal))
        {
            normalized = normalized[2..];
        }

        // The loop repeats because one Replace pass turns "///" into "//".
        while (normalized.Contains("//", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("//", "/", StringComparison.Ordinal);
        }

        return normalized;
    }

    private string ResolveCanonicalTargetPath(
        string targetPath,
        IReadOnlyList<CodeContextSection> sections)
    {
        // Throws when the request is blank. Otherwise it tries, in order, a section path
        // equivalent to the request, an equivalent indexed path, a unique indexed file name, and
        // finally the normalized request itself, logging which step decided.
        var normalizedTargetPath = NormalizePath(targetPath)
            ?? throw new InvalidOperationException("Modify request is missing targetPath.");

        // Sections are searched first and without the slash requirement, so a bare file name
        // matches the first section whose last segment equals it.
        var sourcePath = sections
            .Select(section => NormalizePath(section.Path))
            .FirstOrDefault(path => ArePathsEquivalent(path, normalizedTargetPath));

        if (!string.IsNullOrWhiteSpace(sourcePath))
        {
            _logger.LogInformation(
                "Canonical target path matched from sections. requested={RequestedPath} resolved={ResolvedPath}",
                normalizedTargetPath,
                sourcePath);
            return sourcePath;
        }

        var snapshot = _repositoryIndexService.GetSnapshot();
        var knownPaths = snapshot.Files
            .Select(file => NormalizePath(file.Path))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Cast<string>()
            .ToArray();

        // For a request without a slash, only an exact case-insensitive match counts, because
        // suffix equivalence would let "A.cs" match any indexed A.cs. With a slash, as in
        // "Core/A.cs", the first indexed path ending in those segments wins.
        var indexedPath = knownPaths.FirstOrDefault(path =>
            (normalizedTargetPath.Contains('/') || string.Equals(path, normalizedTargetPath, StringComparison.OrdinalIgnoreCase))
            && ArePathsEquivalent(path, normalizedTargetPath));

        if (!string.IsNullOrWhiteSpace(indexedPath))
        {
            _logger.LogInformation(
                "Canonical target path matched from snapshot equivalence. requested={RequestedPath} resolved={ResolvedPath}",
                normalizedTargetPath,
                indexedPath);
            return indexedPath;
        }

        var fileName = Path.GetFileName(normalizedTargetPath);
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            // Taking two is enough to tell unique from ambiguous. One match is used; two only log
            // a warning and fall through to the requested value.
            var uniqueFileMatches = knownPaths
                .Where(path => string.Equals(Path.GetFileName(path), fileName, StringComparison.OrdinalIgnoreCase))
                .Take(2)
                .ToArray();

            if (uniqueFileMatches.Length == 1)
            {
                _logger.LogInformation(
                    "Canonical target path resolved by unique filename match. requested={RequestedPath} fileName={FileName} resolved={ResolvedPath}",
                    normalizedTargetPath,
                    fileName,
                    uniqueFileMatches[0]);
                return uniqueFileMatches[0];
            }

            if (uniqueFileMatches.Length > 1)
            {
                _logger.LogWarning(
                    "Canonical target path filename is ambiguous. requested={RequestedPath} fileName={FileName} candidates={CandidateCount}",
                    normalizedTargetPath,
                    fileName,
                    uniqueFileMatches.Length);
            }
        }

        _logger.LogInformation(
            "Canonical target path fallback to requested value. requested={RequestedPath}",
            normalizedTargetPath);

        return normalizedTargetPath;
    }

    private static bool SectionMatchesTargetPath(CodeContextSection section, string targetPath)
    {
        // A section without a path stands for the target itself and matches; otherwise its
        // normalized path must be equivalent to the target.
        var sectionPath = NormalizePath(section.Path ?? targetPath);
        return ArePathsEquivalent(sectionPath ?? targetPath, targetPath);
    }

    private static bool ArePathsEquivalent(string? left, string? right)
    {
        // Drops one leading "./" or ".\"; after NormalizePath this catches a second prefix, as
        // left from "././a".
        string? StripCurrentDirectoryPrefix(string value)
        {
            return value.StartsWith("./", StringComparison.Ordinal)
                ? value[2..]
                : value.StartsWith(".\\", StringComparison.Ordinal)
                    ? value[2..]
                    : value;
        }

        // Null or blank on either side is never equivalent, not even to another blank path.
        var normalizedLeft = NormalizePath(left);
        var normalizedRight = NormalizePath(right);

        if (string.IsNullOrWhiteSpace(normalizedLeft) || string.IsNullOrWhiteSpace(normalizedRight))
        {
            return false;
        }

        if (string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        normalizedLeft = StripCurrentDirectoryPrefix(normalizedLeft);
        normalizedRight = StripCurrentDirectoryPrefix(normalizedRight);

        if (string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Splits both paths into trimmed, non-empty segments and compares them from the end over
        // the shorter length, ignoring case. So "src/Core/A.cs" matches "Core/A.cs" and "A.cs" but
        // not "Other/A.cs". A path made only of slashes has no segments and matches nothing.
        var leftSegments = normalizedLeft.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var rightSegments = normalizedRight.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (leftSegments.Length == 0 || rightSegments.Length == 0)
        {
            return false;
        }

        var sharedSuffixCount = Math.Min(leftSegments.Length, rightSegments.Length);
        for (var offset = 1; offset <= sharedSuffixCount; offset++)
        {
            if (!string.Equals(
                    leftSegments[^offset],
                    rightSegments[^offset],
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    private static bool TryResolveAbsoluteTargetPath(
        RepositoryIndexSnapshot snapshot,
        string targetPath,
        string rootPath,
        out string absolutePath,
        out string reason)
    {
        // absolutePath is meaningful only when true is returned. reason keeps the latest failure
        // and is replaced by a generic message when every step fails. The steps run in order:
        // request joined to the root, equivalent indexed paths, a unique indexed name, a
        // PowerShell search, then disk enumeration.
        absolutePath = string.Empty;
        reason = string.Empty;

        var normalizedTargetPath = NormalizePath(targetPath);
        if (string.IsNullOrWhiteSpace(normalizedTargetPath))
        {
            reason = "Target path is empty.";
            return false;
        }

        if (TryResolveCandidatePath(rootPath, normalizedTargetPath, out absolutePath, out reason))
        {
            return true;
        }

        var snapshotPaths = snapshot.Files
            .Select(file => NormalizePath(file.Path))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Cast<string>()
            .ToArray();

        foreach (var snapshotPath in snapshotPaths)
        {
            // Equivalence is tried only for requests containing a slash, as in
            // ResolveCanonicalTargetPath; the first equivalent indexed path that exists under the
            // root is taken.
            if (!normalizedTargetPath.Contains('/') || !ArePathsEquivalent(snapshotPath, normalizedTargetPath))
            {
                continue;
            }

            if (TryResolveCandidatePath(rootPath, snapshotPath, out absolutePath, out reason))
            {
                return true;
            }
        }

        var fileName = Path.GetFileName(normalizedTargetPath);
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            // An ambiguous indexed file name is not an error here; it falls through to the
            // file-system searches.
            var uniqueFileMatches = snapshotPaths
                .Where(path => string.Equals(Path.GetFileName(path), fileName, StringComparison.OrdinalIgnoreCase))
                .Take(2)
                .ToArray();

            if (uniqueFileMatches.Length == 1 &&
                TryResolveCandidatePath(rootPath, uniqueFileMatches[0], out absolutePath, out reason))
            {
                return true;
            }
        }

        // Fall back to searching the file system, bounded by the repository
        // root and the requested filename.
        if (!string.IsNullOrWhiteSpace(fileName) &&
            TryResolveAbsolutePathByPowerShell(rootPath, fileName, out absolutePath, out reason))
        {
            return true;
        }

        // Reached on non-Windows hosts or when the PowerShell search fails; that search's reason
        // is overwritten.
        if (!string.IsNullOrWhiteSpace(fileName) &&
            TryResolveAbsolutePathByDiskFileName(rootPath, fileName, out absolutePath, out reason))
        {
            return true;
        }

        reason = $"Target file could not be resolved within repository root. requestedPath={targetPath}";
        return false;
    }

    private static bool TryResolveCandidatePath(
        string rootPath,
        string candidatePath,
        out string absolutePath,
        out string reason)
    {
        // This overload always requires that the file already exists.
        return TryResolveCandidatePath(rootPath, candidatePath, requireExistingFile: true, out absolutePath, out reason);
    }

    private static bool TryResolveCandidatePath(
        string rootPath,
        string candidatePath,
        bool requireExistingFile,
        out string absolutePath,
        out string reason)
    {
        // absolutePath is set before the containment and existence checks, so it can hold the
        // computed path even when false is returned.
        absolutePath = string.Empty;
        reason = string.Empty;

        try
        {
            // Both separator styles map to the platform separator. A rooted candidate is used as
            // given, and a relative one is joined to the root. GetFullPath resolves "." and ".."
            // first, so "../x" cannot escape the check below, and a path that makes these calls
            // throw is reported as invalid.
            var normalized = candidatePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            absolutePath = Path.IsPathRooted(normalized)
                ? Path.GetFullPath(normalized)
                : Path.GetFullPath(Path.Combine(rootPath, normalized));
        }
        catch (Exception ex)
        {
            reason = $"Target path is invalid: {ex.Message}";
            return false;
        }

        // The path must equal the root or start with the root plus a separator, ignoring case, so
        // a root "C:\repo" does not admit "C:\repo2\a.cs". This expects rootPath to be a full path
        // without a trailing separator.
        var rootWithSeparator = rootPath + Path.DirectorySeparatorChar;

        var isWithinRoot = string.Equals(absolutePath, rootPath, StringComparison.OrdinalIgnoreCase)
            || absolutePath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase);

        if (!isWithinRoot)
        {
            reason = "Target path resolves outside the repository root.";
            return false;
        }

        // With requireExistingFile false, a path inside the root that does not exist yet still
        // succeeds.
        if (requireExistingFile && !File.Exists(absolutePath))
        {
            reason = "Target file does not exist on disk.";
            return false;
        }

        return true;
    }

    private static bool TryResolveAbsolutePathByDiskFileName(
        string rootPath,
        string fileName,
        out string absolutePath,
        out string reason)
    {
        absolutePath = string.Empty;
        reason = string.Empty;

        try
        {
            // The file name is an EnumerateFiles search pattern, so any wildcards in it act as
            // wildcards. Paths under a bin, obj or node_modules directory are skipped. Three
            // distinct full paths are enough to tell one match from several while keeping the
            // message short.
            var matches = Directory
                .EnumerateFiles(rootPath, fileName, SearchOption.AllDirectories)
                .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}node_modules{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                .Select(path => Path.GetFullPath(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(3)
                .ToArray();

            if (matches.Length == 1)
            {
                absolutePath = matches[0];
                return true;
            }

            if (matches.Length > 1)
            {
                var formattedCandidates = string.Join(
                    ", ",
                    matches
                        .Take(3)
                        .Select(path => path.Replace('\\', '/')));
                reason = $"Target filename is ambiguous inside repository root. fileName={fileName} candidates={formattedCandidates}";
                return false;
            }

            reason = $"No file with name '{fileName}' was found within repository root.";
            return false;
        }
        catch (Exception ex)
        {
            // Enumeration errors, such as an unreadable directory or a missing root, become a
            // failed lookup instead of an exception.
            reason = $"Disk filename lookup failed: {ex.Message}";
            return false;
        }
    }

    private static string EscapePowerShellSingleQuoted(string value)
    {
        // Inside a PowerShell single-quoted string a quote is written twice, and PowerShell also
        // treats typographic single quotes as quotes, so each of these is doubled: "it's" becomes
        // "it''s".
        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            builder.Append(ch);
            if (ch is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B')
            {
                builder.Append(ch);
            }
        }

        return builder.ToString();
    }

    private static bool TryResolveAbsolutePathByPowerShell(
        string rootPath,
        string fileName,
        out string absolutePath,
        out string reason)
    {
        absolutePath = string.Empty;
        reason = string.Empty;

        // On other systems this fails at once, and the caller moves on to the disk search.
        if (!OperatingSystem.IsWindows())
        {
            reason = "PowerShell fallback is available only on Windows.";
            return false;
        }

        var escapedRoot = EscapePowerShellSingleQuoted(rootPath);
        var escapedFileName = EscapePowerShellSingleQuoted(fileName);

        // Single quotes stop PowerShell from expanding variables or subexpressions in the root and
        // name. -LiteralPath takes the root without wildcard handling, while -Filter still treats
        // wildcards in the name as patterns. Stop makes errors during the walk end the command
        // with a non-zero exit code.
        var command =
            $"$ErrorActionPreference='Stop'; " +
            $"Get-ChildItem -LiteralPath '{escapedRoot}' -Recurse -File -Filter '{escapedFileName}' " +
            $"| Select-Object -ExpandProperty FullName";

        try
        {
            // ArgumentList passes each argument separately, so the whole command reaches
            // PowerShell as one -Command argument without extra quoting.
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "powershell",
                    ArgumentList = { "-NoProfile", "-NonInteractive", "-Command", command },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = ProcessTextEncoding.Instance,
                    StandardErrorEncoding = ProcessTextEncoding.Instance,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            if (!process.Start())
            {
                reason = "PowerShell path search process did not start.";
                return false;
            }

            // The search gets 7000 ms. On timeout the whole process tree is killed, and a failed
            // kill is ignored so the timeout reason is still returned.
            if (!process.WaitForExit(7000))
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // no-op cleanup
                }

                reason = "PowerShell path search timed out.";
                return false;
            }

            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = process.StandardError.ReadToEnd();

            // A non-zero exit reports stderr when it has text, otherwise the exit code.
            if (process.ExitCode != 0)
            {
                reason = string.IsNullOrWhiteSpace(stderr)
                    ? $"PowerShell path search failed with exit code {process.ExitCode}."
                    : $"PowerShell path search failed: {stderr.Trim()}";
                return false;
            }

            // Each output line becomes a full path and is checked again against the root and for
            // existence. Unlike the disk search, no bin, obj or node_modules folders are excluded.
            // Up to three distinct paths decide between one match and an ambiguous result.
            var matches = stdout
                .Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(path => Path.GetFullPath(path))
                .Where(path => path.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(path, rootPath, StringComparison.OrdinalIgnoreCase))
                .Where(File.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(3)
                .ToArray();

            if (matches.Length == 1)
            {
                absolutePath = matches[0];
                return true;
            }

            if (matches.Length > 1)
            {
                var formattedCandidates = string.Join(
                    ", ",
                    matches.Select(path => path.Replace('\\', '/')));
                reason = $"PowerShell path search returned ambiguous matches. fileName={fileName} candidates={formattedCandidates}";
                return false;
            }

            reason = $"PowerShell path search returned no matches for fileName={fileName}.";
            return false;
        }
        catch (Exception ex)
        {
            // Failures to launch PowerShell or to turn an output line into a full path end here as
            // a failed search.
            reason = $"PowerShell path search failed: {ex.Message}";
            return false;
        }
    }
}
