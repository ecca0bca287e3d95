/*
 * Applies one search/replace edit by finding the block of source lines most similar to the search,
 * tolerating differences in whitespace, punctuation and letter case. Every window with the same
 * line count as the search is scored by word-set overlap, and windows below the candidate
 * threshold are dropped. The ranked list then leads to a replacement, an ambiguity failure or a
 * low-confidence failure. The chosen window is replaced as whole lines, and the result is rejoined
 * with LF.
 */
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Patching.Engine.Strategies;

public sealed class TokenAwareFuzzyPatchStrategy
{
    /// <summary>
    /// Scores are Jaccard ratios between 0 and 1. Windows below 0.20 are not candidates, a best
    /// score below 0.40 is rejected, and the top two must differ by at least 0.03.
    /// </summary>
    private const double CandidateThreshold = 0.20;
    private const double AcceptThreshold = 0.40;
    private const double AmbiguityMargin = 0.03;

    public PatchStrategyExecutionResult TryApply(PatchIntent intent, string sourceContent)
    {
        // Only the first legacy edit is considered; any others are ignored.
        var edit = intent.LegacyEdits?.FirstOrDefault();
        if (edit is null || string.IsNullOrWhiteSpace(edit.Search))
        {
            return Fail(AgentFailureType.UnsupportedPatchOperation, "TokenAwareFuzzyPatch requires legacy search/replace input.");
        }

        var source = NormalizeNewlines(sourceContent ?? string.Empty);
        var search = NormalizeNewlines(edit.Search);
        var replacement = NormalizeNewlines(edit.Replace ?? string.Empty);
        var searchLines = SplitLines(search);
        if (searchLines.Count == 0)
        {
            return Fail(AgentFailureType.UnsupportedPatchOperation, "Search block must contain at least one line.");
        }

        var sourceLines = SplitLines(source);
        if (sourceLines.Count < searchLines.Count)
        {
            return Fail(AgentFailureType.PatchAnchorNotFound, "Source is smaller than search window.");
        }

        var candidates = BuildCandidates(sourceLines, searchLines);
        if (candidates.Count == 0)
        {
            return Fail(AgentFailureType.PatchAnchorNotFound, "No fuzzy anchor candidate was found.");
        }

        var best = candidates[0];
        // A window that only overlaps an exact match does not compete with it; any other window,
        // or a second exact one, still does.
        var second = candidates.Skip(1).FirstOrDefault(c => !best.Exact || c.Exact || c.StartLine + c.Length <= best.StartLine || c.StartLine >= best.StartLine + best.Length);
        // Ambiguity is tested before the accept threshold, so two close low-scoring windows report
        // AmbiguousPatchAnchor rather than LowConfidenceFuzzyMatch. Example: scores of 0.50 and
        // 0.48 differ by 0.02 and fail here.
        if (second is not null && (best.Score - second.Score) < AmbiguityMargin)
        {
            return Fail(AgentFailureType.AmbiguousPatchAnchor, "Multiple fuzzy candidates have similar confidence.");
        }

        if (best.Score < AcceptThreshold)
        {
            return Fail(AgentFailureType.LowConfidenceFuzzyMatch, "Best fuzzy anchor score is below acceptance threshold.");
        }

        var match = string.Join('\n', sourceLines.Skip(best.StartLine).Take(best.Length));
        if (string.Equals(match, replacement, StringComparison.Ordinal))
        {
            return Fail(AgentFailureType.NoChangeNeeded, "Replacement content is identical to matched fuzzy window.");
        }

        // SplitLines of an empty replacement yields one empty string, so an empty replace turns
        // the window into a single blank line rather than removing it.
        var updatedLines = new List<string>(sourceLines.Count - best.Length + SplitLines(replacement).Count);
        updatedLines.AddRange(sourceLines.Take(best.StartLine));
        updatedLines.AddRange(SplitLines(replacement));
        updatedLines.AddRange(sourceLines.Skip(best.StartLine + best.Length));

        var updated = string.Join('\n', updatedLines);
        return new PatchStrategyExecutionResult
        {
            Success = true,
            Strategy = PatchStrategy.TokenAwareFuzzyPatch,
            ProposedContent = updated,
            IsDeterministic = true,
            UsedSearchReplaceFallback = true
        };
    }

    /// <summary>
    /// Slides a window down one line at a time, giving sourceLines.Count - searchLines.Count + 1
    /// windows. Each window is rejoined with LF and scored against the whole search text, and Exact
    /// marks a window equal to the search character for character.
    /// </summary>
    private static List<Candidate> BuildCandidates(IReadOnlyList<string> sourceLines, IReadOnlyList<string> searchLines)
    {
        var candidates = new List<Candidate>();
        var searchText = string.Join('\n', searchLines);
        for (var i = 0; i <= sourceLines.Count - searchLines.Count; i++)
        {
            var window = string.Join('\n', sourceLines.Skip(i).Take(searchLines.Count));
            var score = Similarity(window, searchText);
            if (score >= CandidateThreshold)
            {
                candidates.Add(new Candidate(i, searchLines.Count, score, string.Equals(window, searchText, StringComparison.Ordinal)));
            }
        }

        // Equal scores put an exact window first and otherwise keep source order; equal top scores
        // are still rejected by the ambiguity margin unless only a window overlapping an exact
        // match ties it.
        return candidates
            .OrderByDescending(c => c.Score)
            .ThenByDescending(c => c.Exact)
            .ToList();
    }

    private static string NormalizeNewlines(string value) => value.Replace("\r\n", "\n", StringComparison.Ordinal);

    private static List<string> SplitLines(string value) => value.Split('\n').ToList();

    /// <summary>
    /// Both texts are reduced to sets of lowercase alphanumeric words, so repetition and order do
    /// not matter. Example: "int x = 1;" against "int y = 1;" shares {int, 1} out of {int, x, y,
    /// 1}, scoring 0.5.
    /// </summary>
    private static double Similarity(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) && string.IsNullOrWhiteSpace(right)) return 1;
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return 0;

        var a = Tokenize(left);
        var b = Tokenize(right);
        var setA = new HashSet<string>(a, StringComparer.Ordinal);
        var setB = new HashSet<string>(b, StringComparer.Ordinal);

        var intersection = setA.Intersect(setB, StringComparer.Ordinal).Count();
        var union = setA.Union(setB, StringComparer.Ordinal).Count();
        // Text made only of punctuation, such as "}", has no words, so the union is empty and the
        // score is 0. A search like that never produces candidates.
        return union == 0 ? 0 : (double)intersection / union;
    }

    private static string[] Tokenize(string value)
    {
        // Every character that is not a letter or digit becomes a space, so "FooBar(x_1)" splits
        // into foobar, x and 1.
        var normalized = new string(value.Select(ch => char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : ' ').ToArray());
        return normalized.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static PatchStrategyExecutionResult Fail(AgentFailureType type, string message)
        => new()
        {
            Success = false,
            Strategy = PatchStrategy.TokenAwareFuzzyPatch,
            FailureType = type,
            FailureMessage = message,
            IsDeterministic = true,
            UsedSearchReplaceFallback = true
        };

    /// <summary>
    /// StartLine is a 0-based index into the LF-split source lines, and Length always equals the
    /// search's line count.
    /// </summary>
    private sealed record Candidate(int StartLine, int Length, double Score, bool Exact);
}
