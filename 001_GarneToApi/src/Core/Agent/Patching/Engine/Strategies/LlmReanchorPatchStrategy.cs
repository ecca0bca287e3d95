/*
 * Applies a single search/replace edit whose search text may occur several times in a file,
 * choosing the occurrence that lies inside a caller-supplied context section. Source, search,
 * replacement and section are all converted from CRLF to LF first, and the proposed content stays
 * in that form. The section is located verbatim in the source and every exact occurrence of the
 * search is found. Only a unique occurrence, or the one occurrence falling within the section's
 * span, is replaced.
 */
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Patching.Engine.Strategies;

public sealed class LlmReanchorPatchStrategy
{
    public PatchStrategyExecutionResult TryApply(PatchIntent intent, string sourceContent)
    {
        // Only the first legacy edit is used; any further edits are ignored.
        var edit = intent.LegacyEdits?.FirstOrDefault();
        if (edit is null || string.IsNullOrWhiteSpace(edit.Search))
        {
            return Fail(AgentFailureType.UnsupportedPatchOperation, "LlmReanchor requires legacy search/replace input.");
        }

        var source = Normalize(sourceContent ?? string.Empty);
        var search = Normalize(edit.Search);
        var replacement = Normalize(edit.Replace ?? string.Empty);
        // LegacyEdits is null-checked but RelevantSections is not, so callers must supply a
        // non-null list. The first section with non-whitespace content is the only one consulted.
        var section = intent.RelevantSections.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.Content));
        if (section is null)
        {
            return Fail(AgentFailureType.LowConfidenceFuzzyMatch, "No relevant section context is available for re-anchoring.");
        }

        var sectionContent = Normalize(section.Content);
        var searchOffsetInSection = sectionContent.IndexOf(search, StringComparison.Ordinal);
        if (searchOffsetInSection < 0)
        {
            return Fail(AgentFailureType.PatchAnchorNotFound, "Search block was not found in relevant context section.");
        }

        // The whole section must appear verbatim in the source. A section that differs from the
        // source in any character fails here as low confidence rather than as not found.
        var sectionIndexInSource = source.IndexOf(sectionContent, StringComparison.Ordinal);
        if (sectionIndexInSource < 0)
        {
            return Fail(AgentFailureType.LowConfidenceFuzzyMatch, "Relevant context section could not be reliably located in target source.");
        }

        var anchoredIndex = sectionIndexInSource + searchOffsetInSection;
        var allAnchors = FindAllIndices(source, search);
        // Occurrences starting anywhere from the section's start to its end offset, both
        // inclusive, are the tie-break candidates. Example: the section is found at 100 with the
        // search at offset 11 inside it, and the search also occurs at 300. That gives anchors 111
        // and 300, and only 111 is a candidate.
        var candidate = allAnchors.Where(i => i >= sectionIndexInSource && i <= sectionIndexInSource + sectionContent.Length).ToList();

        // A section consisting of nothing but the search text adds no surrounding context, so any
        // repeat of the search elsewhere is treated as ambiguous.
        if (allAnchors.Count > 1 && string.Equals(sectionContent, search, StringComparison.Ordinal))
        {
            return Fail(AgentFailureType.AmbiguousPatchAnchor, "Relevant context is too narrow to disambiguate multiple matches.");
        }

        if (allAnchors.Count > 1)
        {
            if (candidate.Count != 1)
            {
                return Fail(AgentFailureType.AmbiguousPatchAnchor, "Multiple re-anchor candidates were found with insufficient context separation.");
            }

            anchoredIndex = candidate[0];
        }
        else if (allAnchors.Count == 0)
        {
            return Fail(AgentFailureType.PatchAnchorNotFound, "Search block was not found in target source.");
        }
        else
        {
            anchoredIndex = allAnchors[0];
        }

        // The matched text always equals the search text, so an edit whose replace equals its
        // search reports NoChangeNeeded.
        var actual = source.Substring(anchoredIndex, search.Length);
        if (string.Equals(actual, replacement, StringComparison.Ordinal))
        {
            return Fail(AgentFailureType.NoChangeNeeded, "Replacement content is identical to matched anchored content.");
        }

        var next = source[..anchoredIndex] + replacement + source[(anchoredIndex + search.Length)..];
        return new PatchStrategyExecutionResult
        {
            Success = true,
            Strategy = PatchStrategy.LlmReanchor,
            ProposedContent = next,
            IsDeterministic = true,
            UsedSearchReplaceFallback = true
        };
    }

    private static string Normalize(string value) => value.Replace("\r\n", "\n", StringComparison.Ordinal);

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
            Strategy = PatchStrategy.LlmReanchor,
            FailureType = type,
            FailureMessage = message,
            IsDeterministic = true,
            UsedSearchReplaceFallback = true
        };
}
