/*
 * Applies a batch of search/replace edits to file text using literal, case-sensitive matching, and
 * returns either the new content or a typed failure. Each edit runs in order against the text left
 * by the previous one, and FindAllIndices locates its matches. A single failing edit aborts the
 * whole batch, so partially edited content is never returned.
 */
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Patching.Engine.Strategies;

public sealed class ExactSearchReplacePatchStrategy
{
    public PatchStrategyExecutionResult TryApply(PatchIntent intent, string sourceContent)
    {
        // Edits whose search text is null, empty or whitespace are dropped silently. If none
        // remain, the strategy refuses rather than treating the batch as a no-op.
        var edits = intent.LegacyEdits?
            .Where(edit => !string.IsNullOrWhiteSpace(edit.Search))
            .ToArray();
        if (edits is null || edits.Length == 0)
        {
            return Fail(AgentFailureType.UnsupportedPatchOperation, "ExactSearchReplace requires legacy search/replace input.");
        }

        var content = sourceContent ?? string.Empty;
        foreach (var edit in edits)
        {
            var search = edit.Search;
            var replace = edit.Replace ?? string.Empty;
            // Each search runs against the already updated content, so a later edit can target
            // text that an earlier replacement introduced.
            var indices = FindAllIndices(content, search);
            if (indices.Count == 0) return Fail(AgentFailureType.PatchAnchorNotFound, "Exact search block was not found.");
            // A search must occur exactly once; two hits fail the whole batch, even when they
            // overlap.
            if (indices.Count > 1) return Fail(AgentFailureType.AmbiguousPatchAnchor, "Exact search block matched multiple locations.");

            var index = indices[0];
            // A non-null result from AnchorBoundary.CutWord rejects the match as not found, and
            // AnchorBoundary.Explain supplies the rest of the message.
            var cut = AnchorBoundary.CutWord(content, index, search.Length);
            if (cut is not null)
                return Fail(AgentFailureType.PatchAnchorNotFound, "Exact search block " + AnchorBoundary.Explain(cut));
            var actual = content.Substring(index, search.Length);
            if (!string.Equals(actual, replace, StringComparison.Ordinal))
            {
                content = content[..index] + replace + content[(index + search.Length)..];
            }
        }

        // If the final text equals the input, every edit either matched its own replacement or was
        // undone by a later one, for example a→b followed by b→a.
        if (string.Equals(content, sourceContent ?? string.Empty, StringComparison.Ordinal))
        {
            return Fail(AgentFailureType.NoChangeNeeded, "All replacement content is identical to matched content.");
        }

        return new PatchStrategyExecutionResult
        {
            Success = true,
            Strategy = PatchStrategy.ExactSearchReplace,
            ProposedContent = content,
            IsDeterministic = true,
            UsedSearchReplaceFallback = true
        };
    }

    /// <summary>
    /// The scan resumes one character past each hit, so overlapping matches count separately: "aa"
    /// in "aaa" yields 0 and 1. Empty inputs yield no indices.
    /// </summary>
    private static List<int> FindAllIndices(string haystack, string needle)
    {
        var result = new List<int>();
        if (string.IsNullOrEmpty(haystack) || string.IsNullOrEmpty(needle)) return result;

        var index = 0;
        while (index <= haystack.Length - needle.Length)
        {
            var found = haystack.IndexOf(needle, index, StringComparison.Ordinal);
            if (found < 0) break;
            result.Add(found);
            index = found + 1;
        }
        return result;
    }

    private static PatchStrategyExecutionResult Fail(AgentFailureType type, string message)
        => new()
        {
            Success = false,
            Strategy = PatchStrategy.ExactSearchReplace,
            FailureType = type,
            FailureMessage = message,
            IsDeterministic = true,
            UsedSearchReplaceFallback = true
        };
}
