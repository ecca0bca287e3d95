/*
 * Carries one scored search hit: a file line range with a content hash, an optional symbol and
 * snippet, and the terms it matched.
 */
namespace GarneTo.Api.Core.Agent.Workspace.Search;

public sealed record CodeSearchResult(
    string FilePath,
    int StartLine,
    int EndLine,
    string ContentHash,
    double Score,
    string? Symbol = null,
    string? Snippet = null,
    IReadOnlyList<string>? MatchedTerms = null)
{
    /// <summary>
    /// A null constructor argument becomes an empty array, so consumers can enumerate MatchedTerms
    /// without a null check.
    /// </summary>
    public IReadOnlyList<string> MatchedTerms { get; init; } =
        MatchedTerms ?? Array.Empty<string>();
}
