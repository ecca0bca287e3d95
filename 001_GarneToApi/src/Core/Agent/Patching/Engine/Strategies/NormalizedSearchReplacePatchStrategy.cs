/*
 * Applies a batch of search/replace edits while ignoring CRLF versus LF differences between the
 * edits and the file. Source, searches and replacements are converted to LF, and the edits run in
 * order on the evolving text, each search required to occur exactly once. If the original
 * contained any CRLF, CRLF is reapplied at the end. A single failing edit aborts the batch.
 */
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Patching.Engine.Strategies;

public sealed class NormalizedSearchReplacePatchStrategy
{
    public PatchStrategyExecutionResult TryApply(PatchIntent intent, string sourceContent)
    {
        var edits = intent.LegacyEdits?
            .Where(edit => !string.IsNullOrWhiteSpace(edit.Search))
            .ToArray();

        if (edits is null || edits.Length == 0)
        {
            return Fail(AgentFailureType.UnsupportedPatchOperation, "NormalizedSearchReplace requires legacy search/replace input.");
        }

        var original = sourceContent ?? string.Empty;
        // A single CRLF anywhere makes the whole result CRLF. A mixed file such as "a\r\nb\nc"
        // comes back as "a\r\nb\r\nc", so it differs from the original even when no edit changed
        // any text, and it is not reported as NoChangeNeeded.
        var hadCrlf = original.Contains("\r\n", StringComparison.Ordinal);
        var content = NormalizeNewlines(original);

        foreach (var edit in edits)
        {
            var search = NormalizeNewlines(edit.Search);
            var replace = NormalizeNewlines(edit.Replace ?? string.Empty);
            // Matches are not checked against word boundaries here; the only requirement is that
            // the normalized search is unique.
            var indices = FindAllIndices(content, search);
            if (indices.Count == 0) return Fail(AgentFailureType.PatchAnchorNotFound, "Normalized search block was not found.");
            if (indices.Count > 1) return Fail(AgentFailureType.AmbiguousPatchAnchor, "Normalized search block matched multiple locations.");

            var index = indices[0];
            var actual = content.Substring(index, search.Length);
            // Identical replacements leave the content untouched. The no-change decision is made
            // once, after line endings are restored.
            if (!string.Equals(actual, replace, StringComparison.Ordinal))
            {
                content = content[..index] + replace + content[(index + search.Length)..];
            }
        }

        var final = hadCrlf ? content.Replace("\n", "\r\n", StringComparison.Ordinal) : content;
        if (string.Equals(final, original, StringComparison.Ordinal))
        {
            return Fail(AgentFailureType.NoChangeNeeded, "All replacement content is identical to normalized matched content.");
        }

        return new PatchStrategyExecutionResult
        {
            Success = true,
            Strategy = PatchStrategy.NormalizedSearchReplace,
            ProposedContent = final,
            IsDeterministic = true,
            UsedSearchReplaceFallback = true
        };
    }

    private static string NormalizeNewlines(string value)
        => value.Replace("\r\n", "\n", StringComparison.Ordinal);

    /// <summary>
    /// The scan resumes one character past each match, so overlapping hits count separately and
    /// "aa" in "aaa" is ambiguous.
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
            Strategy = PatchStrategy.NormalizedSearchReplace,
            FailureType = type,
            FailureMessage = message,
            IsDeterministic = true,
            UsedSearchReplaceFallback = true
        };
}
