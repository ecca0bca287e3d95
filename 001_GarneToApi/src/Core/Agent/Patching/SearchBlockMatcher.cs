using System.Text;

namespace GarneTo.Api.Core.Agent.Patching;

/// <summary>
/// Resolves where — and how exactly — a model-supplied <c>search_block</c> sits in the target file,
/// and as far as possible shows the model what it got.
/// <para>
/// Exact substring matching rejects a snippet the model copied with adjusted line endings, added
/// trailing whitespace, or normalized indentation, and the file is then never edited. This matcher
/// tries the exact text first (so a clean match is byte-for-byte unchanged) and only then falls back
/// to comparing while collapsing every run of whitespace, which tolerates those transcription
/// differences without weakening what counts as "the same text".
/// </para>
/// <para>
/// Two refusals are deliberate, and they are what make recovery safe rather than just flexible:
/// </para>
/// <list type="bullet">
/// <item><description>
/// <b>Ambiguity is never guessed.</b> When a fragment occurs more than once, the matcher reports
/// that instead of picking an occurrence — the whole loop exists because an agent once edited the
/// wrong function — and <see cref="DescribeUnresolved"/> tells the model how to re-send with more
/// surrounding context.
/// </description></item>
/// <item><description>
/// <b>The replacement is still inserted as the model wrote it.</b> Tolerance applies only to locating
/// the snippet; the text actually written is the model's own replacement, not a rewrite of the file's
/// style.
/// </description></item>
/// </list>
/// </summary>
public static class SearchBlockMatcher
{
    /// <summary>
    /// Locates the single occurrence of <paramref name="search"/> in <paramref name="text"/>, treating
    /// runs of whitespace as interchangeable when the text written differs only in layout. The
    /// returned range is expressed against <paramref name="text"/>, so callers splice the
    /// model's replacement there unchanged.
    /// </summary>
    public static bool TryFindSingle(string text, string search, out Match match)
    {
        return TryFindSingle(text, search, out match, out _);
    }

    /// <summary>
    /// Locates the single occurrence of <paramref name="search"/>, and reports why when it cannot.
    /// The distinction is the point: <see cref="SearchBlockMatchOutcome.Ambiguous"/> means the
    /// snippet resolves to more than one place — the one case where guessing is both wrong and
    /// dangerous — while <see cref="SearchBlockMatchOutcome.NotFound"/> means it resolves nowhere.
    /// </summary>
    public static bool TryFindSingle(string text, string search, out Match match, out SearchBlockMatchOutcome outcome)
    {
        // Outputs are set before any return so every failure path reports NotFound unless it is
        // changed later.
        match = default;
        outcome = SearchBlockMatchOutcome.NotFound;
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(search))
        {
            return false;
        }

        // A limit of two is enough to tell "one" from "more than one" without scanning the whole
        // file.
        var exact = IndexesOf(text, search, limit: 2);
        if (exact.Count == 1)
        {
            match = new(exact[0], exact[0] + search.Length);
            outcome = SearchBlockMatchOutcome.Resolved;
            return true;
        }

        if (exact.Count > 1)
        {
            // Two or more identical regions: anchoring on either would be a coin flip, and applying it
            // to "the first one" silently changes code the model never meant to. It must start over
            // with more context, not be let through as a resolution.
            outcome = SearchBlockMatchOutcome.Ambiguous;
            return false;
        }

        // Only the search's collapsed form is needed; its map is discarded because the match is
        // expressed in the file's coordinates.
        var (collapsed, map) = CollapseWhitespace(text);
        var collapsedSearch = CollapseWhitespace(search).Collapsed;
        // A search that is all whitespace collapses to nothing and would otherwise match
        // everywhere.
        if (collapsedSearch.Length == 0)
        {
            return false;
        }

        var hits = IndexesOf(collapsed, collapsedSearch, limit: 2);
        if (hits.Count == 0)
        {
            return false;
        }

        if (hits.Count > 1)
        {
            outcome = SearchBlockMatchOutcome.Ambiguous;
            return false;
        }

        // Expand back to original coordinates, spanning any whitespace the collapsed form elided
        // between the search's own words so the whole region is replaced, not just its tokens.
        match = new(map[hits[0]], map[hits[0] + collapsedSearch.Length - 1] + 1);
        outcome = SearchBlockMatchOutcome.Resolved;
        return true;
    }

    /// <summary>
    /// Counts the places <paramref name="search"/> could refer to: an exact count when the snippet
    /// occurs verbatim, otherwise a count modulo whitespace. A count above one means "ambiguous" and a
    /// count of zero means "absent", which is the distinction worth reporting to the model.
    /// </summary>
    public static int CountCandidates(string text, string search)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(search))
        {
            return 0;
        }

        // Exact hits are counted in full; the whitespace-collapsed count is used only when there
        // are none, so a verbatim match is never inflated by looser ones.
        var exact = IndexesOf(text, search, limit: int.MaxValue);
        if (exact.Count > 0)
        {
            return exact.Count;
        }

        var collapsedSearch = CollapseWhitespace(search).Collapsed;
        return collapsedSearch.Length == 0
            ? 0
            : IndexesOf(CollapseWhitespace(text).Collapsed, collapsedSearch, limit: int.MaxValue).Count;
    }

    /// <summary>
    /// A model-facing account of why the edit could not be applied, anchored on what it did produce.
    /// Feedback loops are only as good as their specificity: "old snippet not found" invites the same
    /// guess again, while "this occurs four times — add the surrounding lines and fields above it"
    /// converges. Keep <paramref name="text"/> as the originally read file content.
    /// </summary>
    public static string DescribeUnresolved(string? targetPath, string text, string search)
    {
        var file = string.IsNullOrWhiteSpace(targetPath) ? "the target file" : targetPath;
        // Line endings are normalized before counting so a CRLF file and an LF snippet are
        // compared on the same terms.
        var normalizedText = NormalizeLineEndings(text);
        var normalizedSearch = NormalizeLineEndings(search);
        if (string.IsNullOrWhiteSpace(normalizedSearch))
        {
            return Generic(file);
        }

        var candidates = CountCandidates(normalizedText, normalizedSearch);
        if (candidates > 1)
        {
            // The most common cause is a helper or accessor: its signature repeats across a class, so
            // the model quotes it and cannot see the site it meant. Point at the quoted line so the
            // model knows which region to widen.
            var firstLine = normalizedSearch.Split('\n')[0].Trim();
            return $"The search block occurs {candidates} times in {file}, so it does not identify which one to change. "
                + $"Re-send the SAME edit with more surrounding lines above and below '{Shorten(firstLine)}' — enough to make it unique. "
                + "Do not shorten it, and do not guess an occurrence.";
        }

        if (candidates == 0)
        {
            return $"The search block does not occur in {file} at all, so it cannot be anchored. "
                + "Read the exact lines you intend to change and copy them verbatim, including indentation — "
                + "do not retype them from memory.";
        }

        // Reached when exactly one candidate is counted even though placement failed, so the reply
        // stays generic rather than claiming the snippet is absent or repeated.
        return Generic(file);
    }

    private static string Generic(string file) =>
        $"The original target snippet could not be located uniquely in {file}. "
        + "Re-read the region you intend to change and anchor on text that appears exactly once.";

    private static string Shorten(string value) =>
        !string.IsNullOrEmpty(value) && value.Length > 60 ? value.Substring(0, 60) + "…" : value;

    private static string NormalizeLineEndings(string? value) =>
        (value ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal);

    /// <summary>
    /// Collapses each whitespace run to a single space and records, for every collapsed character,
    /// the original index it came from. The final entry maps the end position, so a span covering the
    /// whole collapsed string can be converted to original coordinates without special-casing its end.
    /// </summary>
    private static (string Collapsed, int[] Map) CollapseWhitespace(string text)
    {
        var builder = new StringBuilder(text.Length);
        // One slot more than the text length so the end position written after the loop always
        // fits, even when nothing is collapsed.
        var map = new int[text.Length + 1];
        var pendingSpace = false;

        for (var index = 0; index < text.Length; index++)
        {
            if (char.IsWhiteSpace(text[index]))
            {
                // Leading whitespace disappears rather than becoming a leading space, so a search
                // indented differently from its target still lines up at the first real character.
                pendingSpace = builder.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                // The single space maps to the first non-whitespace character after the run, not
                // to the run's start.
                map[builder.Length] = index;
                builder.Append(' ');
                pendingSpace = false;
            }

            map[builder.Length] = index;
            builder.Append(text[index]);
        }

        map[builder.Length] = text.Length;
        return (builder.ToString(), map);
    }

    private static List<int> IndexesOf(string text, string value, int limit)
    {
        var hits = new List<int>();
        var from = 0;
        while (from <= text.Length - value.Length)
        {
            var index = text.IndexOf(value, from, StringComparison.Ordinal);
            if (index < 0)
            {
                break;
            }

            hits.Add(index);
            // Advancing by one rather than by the value's length counts overlapping occurrences:
            // "aa" appears twice in "aaa".
            from = index + 1;
            if (hits.Count >= limit)
            {
                break;
            }
        }

        return hits;
    }

    /// <summary>
    /// A half-open <c>[StartIndex, EndIndex)</c> range over the matched text.
    /// </summary>
    public readonly record struct Match(int StartIndex, int EndIndex);
}
