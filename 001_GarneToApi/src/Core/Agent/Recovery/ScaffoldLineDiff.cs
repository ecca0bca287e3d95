/*
 * Build splits both texts into lines, and Diff turns them into a sequence of unchanged, removed
 * and added lines. Build counts the '+' and '-' entries, and Render prints them with a few lines
 * of context around each change. When either side exceeds the line limit, the quadratic table is
 * skipped and only the net line-count difference is reported. An unchanged file gets null text.
 */
namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// A minimal line diff (LCS-based) for showing what the scaffolding step changed,
/// rendered as a small unified diff with context. Deterministic and dependency
/// free; large inputs fall back to a count-only summary.
/// </summary>
internal static class ScaffoldLineDiff
{
    /// <summary>
    /// This is the number of unchanged lines shown on each side of a change.
    /// </summary>
    private const int ContextLines = 3;
    /// <summary>
    /// The check runs after each line is appended, so the text can exceed this by one line plus the
    /// truncation note.
    /// </summary>
    private const int MaxDiffChars = 8000;
    /// <summary>
    /// At this limit the table would be 4001 × 4001 ints, roughly 64 MB.
    /// </summary>
    private const int MaxLinesForExactDiff = 4000;

    public static ScaffoldChangedFile Build(string path, string? before, string? after)
    {
        var beforeLines = SplitLines(before);
        var afterLines = SplitLines(after);

        if (beforeLines.Count > MaxLinesForExactDiff || afterLines.Count > MaxLinesForExactDiff)
        {
            // These counts are only the net difference: 5000 lines before and 5003 after reports 3
            // added and 0 removed, however many lines changed.
            var approxAdded = Math.Max(0, afterLines.Count - beforeLines.Count);
            return new ScaffoldChangedFile(path, approxAdded, Math.Max(0, beforeLines.Count - afterLines.Count), null);
        }

        var ops = Diff(beforeLines, afterLines);
        var added = ops.Count(op => op.Kind == '+');
        var removed = ops.Count(op => op.Kind == '-');

        var rendered = added == 0 && removed == 0 ? null : Render(path, ops);
        return new ScaffoldChangedFile(path, added, removed, rendered);
    }

    private readonly record struct Op(char Kind, string Line);

    // LCS table (classic dynamic programming); fine for files under ~4k lines.
    private static List<Op> Diff(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        var n = a.Count;
        var m = b.Count;
        // table[i, j] holds the LCS length of a[i..] and b[j..]. The extra zero row and column are
        // the base case.
        var table = new int[n + 1, m + 1];
        for (var i = n - 1; i >= 0; i--)
        {
            for (var j = m - 1; j >= 0; j--)
            {
                table[i, j] = a[i] == b[j]
                    ? table[i + 1, j + 1] + 1
                    : Math.Max(table[i + 1, j], table[i, j + 1]);
            }
        }

        var ops = new List<Op>();
        var x = 0;
        var y = 0;
        while (x < n && y < m)
        {
            // On a mismatch the walk removes from a whenever that keeps the LCS as long. For a=[x]
            // and b=[y], both options score 0, so it emits "-x" then "+y".
            if (a[x] == b[y])
            {
                ops.Add(new Op(' ', a[x]));
                x++;
                y++;
            }
            else if (table[x + 1, y] >= table[x, y + 1])
            {
                ops.Add(new Op('-', a[x]));
                x++;
            }
            else
            {
                ops.Add(new Op('+', b[y]));
                y++;
            }
        }

        // Once one side is used up, whatever remains on the other side is all removals or all
        // additions.
        while (x < n)
        {
            ops.Add(new Op('-', a[x++]));
        }

        while (y < m)
        {
            ops.Add(new Op('+', b[y++]));
        }

        return ops;
    }

    private static string Render(string path, IReadOnlyList<Op> ops)
    {
        // keep marks every operation within ContextLines of a change.
        var keep = new bool[ops.Count];
        for (var i = 0; i < ops.Count; i++)
        {
            if (ops[i].Kind == ' ')
            {
                continue;
            }

            var start = Math.Max(0, i - ContextLines);
            var end = Math.Min(ops.Count - 1, i + ContextLines);
            for (var k = start; k <= end; k++)
            {
                keep[k] = true;
            }
        }

        var builder = new System.Text.StringBuilder();
        builder.Append("--- a/").Append(path).Append('\n');
        builder.Append("+++ b/").Append(path).Append('\n');
        // Each run of skipped operations, including one before the first change, prints a single
        // "@@" with no line numbers.
        var gapOpen = false;
        for (var i = 0; i < ops.Count; i++)
        {
            if (!keep[i])
            {
                if (!gapOpen)
                {
                    builder.Append("@@\n");
                    gapOpen = true;
                }

                continue;
            }

            gapOpen = false;
            // The Kind character (' ', '-' or '+') is the line's prefix.
            builder.Append(ops[i].Kind).Append(ops[i].Line).Append('\n');
            if (builder.Length > MaxDiffChars)
            {
                builder.Append("… (diff truncated)\n");
                break;
            }
        }

        return builder.ToString();
    }

    private static List<string> SplitLines(string? content)
    {
        if (string.IsNullOrEmpty(content))
        {
            // Null and empty content both give zero lines, so a newly created file shows every
            // line as added.
            return [];
        }

        // After CRLF is handled, a lone '\r' is also treated as a line break.
        var lines = content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
        // A trailing newline would leave an empty last element, so "a\nb\n" becomes [a, b]. This
        // also means a change to the trailing newline alone produces no diff.
        if (lines.Count > 0 && lines[^1].Length == 0)
        {
            lines.RemoveAt(lines.Count - 1);
        }

        return lines;
    }
}
