/*
 * Applies the first legacy search/replace edit by finding the best anchor for its search text in
 * the source. Exact occurrences are tried first; if there are none, same-length sliding windows
 * with enough token overlap become candidates. Each candidate is scored from its search similarity
 * and how well the text around it matches the edit's before/after context. The best candidate must
 * reach 0.85 and lead the runner-up by at least 0.15 before its span is replaced. All work is on
 * CRLF-normalised text, so the proposed content has LF line endings.
 */
using System.Text;
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Patching.Engine.Strategies;

public sealed class ContextWindowAnchorPatchStrategy
{
    public PatchStrategyExecutionResult TryApply(
        PatchIntent intent,
        string sourceContent)
    {
        // Only the first legacy edit is used; any later edits are ignored.
        var legacy = intent.LegacyEdits?.FirstOrDefault();
        if (legacy is null || string.IsNullOrWhiteSpace(legacy.Search))
        {
            return Fail(
                AgentFailureType.UnsupportedPatchOperation,
                "ContextWindowAnchorPatch requires legacy search/replace input.");
        }

        var source = sourceContent ?? string.Empty;
        var normalizedSource = Normalize(source);
        var normalizedSearch = Normalize(legacy.Search);

        // Exact ordinal matches on the normalised text; overlapping occurrences are all kept as
        // separate candidates.
        var exactIndices = FindAllIndices(normalizedSource, normalizedSearch);
        var candidates = exactIndices
            .Select(index => BuildCandidate(normalizedSource, legacy, index, normalizedSearch.Length))
            .ToList();

        if (candidates.Count == 0)
        {
            // Fuzzy fallback: windows are as long as the search text, so the replaced span keeps
            // the search's length even when the matched text differs.
            var windows = BuildSlidingWindows(normalizedSource, normalizedSearch.Length);
            candidates = windows
                .Select(window => BuildCandidate(normalizedSource, legacy, window.Index, window.Text.Length, window.Text))
                .Where(c => c.SearchSimilarity > 0.55d)
                .ToList();
            if (candidates.Count == 0)
            {
                return Fail(
                    AgentFailureType.PatchAnchorNotFound,
                    "No matching anchor candidate was found.");
            }
        }

        // A worked case: two exact occurrences with no before/after context both score 1.0, the
        // gap is 0 and the anchor is reported as ambiguous.
        var ordered = candidates.OrderByDescending(c => c.Score).ToList();
        var best = ordered[0];
        var second = ordered.Count > 1 ? ordered[1] : null;

        // With an exact match (0.5) and the fixed 0.1 function term, the two context terms must
        // together reach 0.25; for example 0.5 each gives 0.8 and fails.
        if (best.Score < 0.85d)
        {
            return Fail(
                AgentFailureType.LowConfidenceFuzzyMatch,
                "Best anchor candidate confidence is below threshold.");
        }

        if (second is not null && best.Score - second.Score < 0.15d)
        {
            return Fail(
                AgentFailureType.AmbiguousPatchAnchor,
                "Multiple close candidates were found for this anchor.");
        }

        var priorText = normalizedSource.Substring(best.Index, best.Length);
        // Replace bypasses Normalize, so a whitespace-only replacement is kept as written rather
        // than turned into empty.
        var normalizedReplace = legacy.Replace.Replace("\r\n", "\n", StringComparison.Ordinal);
        // Capacity is the exact final length: the source minus the anchored span plus the
        // replacement.
        var builder = new StringBuilder(normalizedSource.Length - best.Length + normalizedReplace.Length);
        builder.Append(normalizedSource.Substring(0, best.Index));
        builder.Append(normalizedReplace);
        builder.Append(normalizedSource.Substring(best.Index + best.Length));
        var output = builder.ToString();

        // Checked after building the output, but the output is only returned when the anchored
        // text actually changes.
        if (string.Equals(priorText, normalizedReplace, StringComparison.Ordinal))
        {
            return Fail(
                AgentFailureType.NoChangeNeeded,
                "Replacement content is identical to anchored content.");
        }

        return new PatchStrategyExecutionResult
        {
            Success = true,
            Strategy = PatchStrategy.ContextWindowAnchorPatch,
            ProposedContent = output,
            IsDeterministic = true,
            UsedSearchReplaceFallback = false
        };
    }

    private static Candidate BuildCandidate(
        string source,
        LegacyModifyEdit legacy,
        int index,
        int length,
        string? searchWindow = null)
    {
        var matched = searchWindow ?? source.Substring(index, length);
        var search = Normalize(legacy.Search);
        var before = Normalize(legacy.BeforeContext);
        var after = Normalize(legacy.AfterContext);

        var searchSimilarity = Similarity(matched, search);
        // The context window is twice the expected context length, kept between 20 and 240
        // characters; for example a 50-character context gives 100, a 5-character one gives 20 and
        // a 200-character one gives 240.
        var contextBeforeWindowSize = before.Length > 0
            ? Math.Min(240, Math.Max(20, before.Length * 2))
            : 120;
        var contextAfterWindowSize = after.Length > 0
            ? Math.Min(240, Math.Max(20, after.Length * 2))
            : 120;

        var beforeWindow = GetBefore(source, index, contextBeforeWindowSize);
        var afterWindow = GetAfter(source, index + length, contextAfterWindowSize);
        var beforeSimilarity = ContextSimilarity(beforeWindow, before, matchFromEnd: true);
        var afterSimilarity = ContextSimilarity(afterWindow, after, matchFromEnd: false);
        // Fixed at 1, so every candidate gets the full 0.10 from this term.
        const double functionSimilarity = 1d;
        // Weights sum to 1, so a perfect search match with matching (or absent) contexts scores
        // exactly 1.0.
        var score =
            0.50d * searchSimilarity +
            0.20d * beforeSimilarity +
            0.20d * afterSimilarity +
            0.10d * functionSimilarity;

        return new Candidate(index, length, searchSimilarity, beforeSimilarity, afterSimilarity, score);
    }

    private static IEnumerable<(int Index, string Text)> BuildSlidingWindows(string source, int targetLength)
    {
        var len = Math.Max(1, targetLength);
        // The step is a quarter of the window length, so 8-character windows start at 0, 2, 4 and
        // so on. A source shorter than the window produces no windows.
        var step = Math.Max(1, len / 4);
        for (var i = 0; i <= source.Length - len; i += step)
        {
            yield return (i, source.Substring(i, len));
        }
    }

    /// <summary>
    /// Blank or whitespace-only input becomes empty, which makes any context built from it count as
    /// a perfect match in ContextSimilarity. Other input only has CRLF turned into LF; lone CR is
    /// left alone.
    /// </summary>
    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Replace("\r\n", "\n", StringComparison.Ordinal);
    }

    private static List<int> FindAllIndices(string haystack, string needle)
    {
        var indices = new List<int>();
        if (string.IsNullOrEmpty(needle) || string.IsNullOrEmpty(haystack))
        {
            return indices;
        }

        var cursor = 0;
        while (cursor <= haystack.Length - needle.Length)
        {
            var found = haystack.IndexOf(needle, cursor, StringComparison.Ordinal);
            if (found < 0)
            {
                break;
            }

            indices.Add(found);
            // Advancing by one instead of the needle length allows overlapping hits, so "aa" in
            // "aaa" gives 0 and 1.
            cursor = found + 1;
        }

        return indices;
    }

    /// <summary>
    /// Jaccard overlap of the distinct whitespace-separated tokens, ignoring order and repeats. For
    /// example "int x = 1;" against "int y = 1;" shares 3 of 5 tokens, giving 0.6.
    /// </summary>
    private static double Similarity(string left, string right)
    {
        if (string.IsNullOrEmpty(left) && string.IsNullOrEmpty(right))
        {
            return 1.0;
        }

        if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
        {
            return 0.0;
        }

        var leftTokens = left.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var rightTokens = right.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var leftSet = new HashSet<string>(leftTokens, StringComparer.Ordinal);
        var rightSet = new HashSet<string>(rightTokens, StringComparer.Ordinal);

        var overlap = leftSet.Intersect(rightSet, StringComparer.Ordinal).Count();
        var union = leftSet.Union(rightSet, StringComparer.Ordinal).Count();
        if (union == 0)
        {
            return 0;
        }

        return (double)overlap / union;
    }

    /// <summary>
    /// An empty expected context scores 1.0. An empty window, as at the start or end of the file,
    /// scores 0 when a context was given.
    /// </summary>
    private static double ContextSimilarity(string window, string context, bool matchFromEnd)
    {
        if (string.IsNullOrEmpty(context))
        {
            return 1.0;
        }

        if (string.IsNullOrEmpty(window))
        {
            return 0.0;
        }

        // A literal suffix match (before) or prefix match (after) scores 1.0. Otherwise the whole
        // window is compared by token overlap, and its extra tokens pull the score down.
        if (matchFromEnd && window.EndsWith(context, StringComparison.Ordinal))
        {
            return 1.0;
        }

        if (!matchFromEnd && window.StartsWith(context, StringComparison.Ordinal))
        {
            return 1.0;
        }

        return Similarity(window, context);
    }

    /// <summary>
    /// Clamped at the start of the text, so the window may be shorter than the requested length.
    /// </summary>
    private static string GetBefore(string source, int index, int maxLength)
    {
        var start = Math.Max(0, index - maxLength);
        return source.Substring(start, index - start);
    }

    /// <summary>
    /// Clamped at the end of the text in the same way.
    /// </summary>
    private static string GetAfter(string source, int index, int maxLength)
    {
        var end = Math.Min(source.Length, index + maxLength);
        return source.Substring(index, end - index);
    }

    /// <summary>
    /// Every failure is tagged with this strategy and marked deterministic.
    /// </summary>
    private static PatchStrategyExecutionResult Fail(AgentFailureType type, string message)
    {
        return new PatchStrategyExecutionResult
        {
            Success = false,
            Strategy = PatchStrategy.ContextWindowAnchorPatch,
            FailureType = type,
            FailureMessage = message,
            IsDeterministic = true
        };
    }

    /// <summary>
    /// Scores for one candidate span; Index and Length are positions in the normalised source.
    /// </summary>
    private sealed record Candidate(
        int Index,
        int Length,
        double SearchSimilarity,
        double BeforeSimilarity,
        double AfterSimilarity,
        double Score);
}
