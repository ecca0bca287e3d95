using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Patching;

/// <summary>
/// Detects edits across multiple files that change the same duplicated line in different ways.
/// </summary>
public static class DuplicateEditConsistency
{
    /// <summary>
    /// Finds a line that is replaced by different lines in different files.
    /// Only files in which exactly one line was removed and exactly one line was added are considered.
    /// </summary>
    /// <returns>A message describing the contradiction, or null when the edits are consistent.</returns>
    public static string? FindContradiction(IReadOnlyList<PatchedFile> patches)
    {
        // Fewer than two patches cannot disagree with each other.
        if (patches is null || patches.Count < 2) return null;

        // For each patch, compare the trimmed, non-empty lines before and after the edit.
        // A single removed line paired with a single added line is treated as a line replacement.
        var insertions = new List<(string file, string insertedLine, string replacementLine)>();

        foreach (var patch in patches)
        {
            // Lines are compared as sets, so reordering or repeating a line counts as no change.
            var afterLines = NormalizedLines(patch.AfterContent);
            var beforeLines = NormalizedLines(patch.BeforeContent);

            // Either count other than exactly one skips the file, so multi-line or pure-insert
            // edits are never checked.
            var inserted = afterLines.Except(beforeLines, StringComparer.Ordinal).ToArray();
            var removed = beforeLines.Except(afterLines, StringComparer.Ordinal).ToArray();

            if (inserted.Length == 1 && removed.Length == 1)
            {
                // The replacementLine slot holds the removed original line, which is the grouping
                // key below.
                insertions.Add((patch.Path, inserted[0], removed[0]));
            }
        }

        // Group by the removed line; more than one distinct replacement is a contradiction.
        var grouped = insertions.GroupBy(i => i.replacementLine, StringComparer.Ordinal);
        foreach (var g in grouped)
        {
            var distinctReplacements = g.Select(i => i.insertedLine).Distinct(StringComparer.Ordinal).ToArray();
            // Files that all give the same new line are consistent. Groups are checked in order of
            // first appearance, and only the first contradiction is reported.
            if (distinctReplacements.Length > 1)
            {
                var paths = string.Join("; ", g.Select(i => $"{i.file} -> \"{i.insertedLine.Trim()}\""));
                return $"The same line \"{g.Key.Trim()}\" is being changed inconsistently across files: {paths}. " +
                       "Identical duplicated code must receive the same fix in every copy.";
            }
        }

        return null;
    }

    private static HashSet<string> NormalizedLines(string content)
    {
        // Converting CRLF and lone CR to LF keeps line-ending changes from appearing as edits.
        var normalized = (content ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal);

        // Trimming hides indentation-only edits. Blank lines are dropped, so adding or removing
        // them never counts.
        return normalized.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
    }

    public sealed record PatchedFile(string Path, string BeforeContent, string AfterContent);
}
