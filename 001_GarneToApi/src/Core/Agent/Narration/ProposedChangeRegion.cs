using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Narration;

/// <summary>
/// One region of the code the model proposes to have changed, kept separate from
/// the free-text reply so it can be rendered as what it is: the lines to take out
/// and the lines to put in, not a redrawn file.
/// </summary>
public sealed record ProposedChangeRegion(string File, int StartLine, int EndLine, string Replacement)
{
    /// <summary>
    /// Asked of the model only when it is to show rather than apply; an active
    /// request earns no extra words. The line numbers are the model's own to read,
    /// because it placed the code and says where it sits.
    /// </summary>
    public const string Brief =
        "THE USER WANTS THE CHANGE SHOWN, NOT MADE: their files stay exactly as they are. When your final answer proposes a code\r\n" +
        "change, also return \"proposed_change\": [{\"file\": \"path/in/workspace\", \"start_line\": N, \"end_line\": M,\r\n" +
        "\"replacement\": \"the complete new text for lines N..M\"}] - one entry per region, with the line numbers of the file as\r\n" +
        "you read it, the replacement covering exactly those lines and keeping the file's indentation. The user is shown each\r\n" +
        "region's current lines taken from the file, with your replacement beside them, to apply by hand.";

    /// <summary>Up to this many regions of a verdict are kept, so a large change stays readable.</summary>
    public const int MaxRegions = 20;

    /// <summary>The regions a verdict proposes, or none when it proposes the words only.</summary>
    public static IReadOnlyList<ProposedChangeRegion> Read(JsonElement decision)
    {
        // A missing, non-object decision or a non-array "proposed_change" means no regions, never
        // an error.
        if (decision.ValueKind != JsonValueKind.Object
            || !decision.TryGetProperty("proposed_change", out var regions)
            || regions.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var kept = new List<ProposedChangeRegion>();
        // Only the first MaxRegions array entries are examined, so a malformed entry still uses up
        // one of the slots.
        foreach (var region in regions.EnumerateArray().Take(MaxRegions))
        {
            // An entry missing any field, with a wrongly typed field, or with a line number
            // outside Int32 range is skipped on its own.
            if (region.ValueKind != JsonValueKind.Object
                || !region.TryGetProperty("file", out var file) || file.ValueKind != JsonValueKind.String
                || !region.TryGetProperty("start_line", out var start) || start.ValueKind != JsonValueKind.Number || !start.TryGetInt32(out var startLine)
                || !region.TryGetProperty("end_line", out var end) || end.ValueKind != JsonValueKind.Number || !end.TryGetInt32(out var endLine)
                || !region.TryGetProperty("replacement", out var replacement) || replacement.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            // Backslashes become forward slashes and surrounding whitespace is trimmed before the
            // path checks.
            var path = (file.GetString() ?? string.Empty).Replace(Path.DirectorySeparatorChar == '/' ? '/' : Path.DirectorySeparatorChar, '/').Replace('\\', '/').Trim();
            // Empty, rooted or ".."-containing paths are dropped here, ahead of the workspace
            // check in UnappliedChanges.
            if (path.Length == 0 || Path.IsPathRooted(path) || path.Split('/').Contains(".."))
            {
                continue;
            }

            // Line numbers are stored exactly as given; FromLines decides whether they fall within
            // the file.
            kept.Add(new ProposedChangeRegion(path, startLine, endLine, replacement.GetString() ?? string.Empty));
        }

        return kept;
    }
}
