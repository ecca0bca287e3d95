using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>A usage query with the contents of the files a language handler searches, keyed by path.</summary>
public sealed record UsageLanguageSearchContext(
    UsageSearchQuery Query,
    IReadOnlyDictionary<string, string> FilesByPath);

/// <summary>The symbol a handler searched for and the usages it found.</summary>
public sealed record UsageLanguageSearchResult(
    string Symbol,
    IReadOnlyList<SymbolUsageEntry> Usages)
{
    public static UsageLanguageSearchResult Empty { get; } = new(string.Empty, Array.Empty<SymbolUsageEntry>());
}
