using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// Post-apply read-back: re-reads written files from the workspace and shows
/// the ranges that the applied changes touched.
/// </summary>
internal static partial class PostApplyReadBack
{
    private const int ContextLines = 3;

    /// <summary>
    /// A message with no changed ranges to show (a file write, or a plan whose
    /// hunk headers did not parse) still shows the start of the file, with the
    /// overflow made explicit, never dropped.
    /// </summary>
    internal const int MaxWholeFileLines = 200;

    /// <summary>
    /// The post-apply view of what actually went to disk: the changed hunks of
    /// every file, or the start of the file when no hunk headers are known,
    /// re-read after the write.
    /// </summary>
    public static string Describe(
        string workspaceRoot,
        IEnumerable<(string Path, string Diff)> patches)
    {
        var text = new System.Text.StringBuilder();
        foreach (var (path, diff) in patches)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }
            // Rooted paths are used as given; others are resolved against the workspace.
            var full = Path.IsPathRooted(path)
                ? path
                : Path.Combine(workspaceRoot, path);
            if (!File.Exists(full))
            {
                text.AppendLine($"--- {path}: NOT on disk after the write ---");
                continue;
            }
            string[] lines;
            try
            {
                lines = File.ReadAllLines(full);
            }
            catch (IOException error)
            {
                text.AppendLine($"--- {path}: could not be re-read after the write ({error.Message}) ---");
                continue;
            }
            if (lines.Length == 0)
            {
                text.AppendLine($"--- {path}: empty on disk after the write ---");
                continue;
            }
            var ranges = ChangedRanges(diff);
            // Each changed range is widened by 3 lines on both sides and clamped to the file, then
            // merged; e.g. a change at 10-12 shows 7-15.
            IReadOnlyList<(int First, int Last)> windows = ranges.Count > 0
                ? Merge(ranges.Select(range => (
                    Math.Max(1, range.First - ContextLines),
                    Math.Min(lines.Length, range.Last + ContextLines))))
                : new[] { (1, Math.Min(lines.Length, MaxWholeFileLines)) };
            foreach (var (first, last) in windows)
            {
                // A hunk starting past the end of the file clamps to first > last and is skipped.
                if (first > last)
                {
                    continue;
                }
                text.AppendLine($"--- {path} lines {first}-{last}, re-read from disk after the write ---");
                for (var index = first; index <= last; index++)
                {
                    // Windows are 1-based, so line n is lines[n - 1]; numbers are right-aligned to
                    // width 6.
                    text.Append(index.ToString().PadLeft(6)).Append("  ").AppendLine(lines[index - 1]);
                }
            }
            // The overflow note appears only for the whole-file view, never when hunks were shown.
            if (ranges.Count == 0 && lines.Length > MaxWholeFileLines)
            {
                text.AppendLine($"... ({lines.Length - MaxWholeFileLines} more lines not shown)");
            }
        }
        return text.ToString();
    }

    /// <summary>New-file line numbers every hunk changed, from the proposal's own @@ headers.</summary>
    internal static IReadOnlyList<(int First, int Last)> ChangedRanges(string diff)
    {
        if (string.IsNullOrWhiteSpace(diff))
        {
            return Array.Empty<(int, int)>();
        }
        var result = new List<(int, int)>();
        foreach (Match hunk in HunkHeader().Matches(diff))
        {
            var start = int.Parse(hunk.Groups["start"].Value, System.Globalization.CultureInfo.InvariantCulture);
            // A header without a count, such as "+5", covers one line, per the unified diff
            // format.
            var count = hunk.Groups["count"].Success
                ? int.Parse(hunk.Groups["count"].Value, System.Globalization.CultureInfo.InvariantCulture)
                : 1;
            var first = Math.Max(1, start);
            // A zero count, as for a pure deletion, still yields a one-line range at start, and a
            // start of 0 is raised to 1.
            result.Add((first, Math.Max(first, start + count - 1)));
        }
        return result;
    }

    private static IReadOnlyList<(int First, int Last)> Merge(
        IEnumerable<(int First, int Last)> ranges)
    {
        var merged = new List<(int First, int Last)>();
        foreach (var range in ranges.OrderBy(range => range.First))
        {
            // Ranges that overlap or touch, such as 1-5 and 6-9, become one window, so no line
            // prints twice.
            if (merged.Count > 0 && range.First <= merged[^1].Last + 1)
            {
                merged[^1] = (merged[^1].First, Math.Max(merged[^1].Last, range.Last));
                continue;
            }
            merged.Add(range);
        }
        return merged;
    }

    /// <summary>
    /// Only the new-file side of the header is captured; the old-file side is matched and ignored.
    /// </summary>
    [GeneratedRegex(@"^@@ -\d+(?:,\d+)? \+(?<start>\d+)(?:,(?<count>\d+))? @@", RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex HunkHeader();
}
