using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>What a language handler searches for usages in: the query and the files, by path.</summary>
public sealed record UsageLanguageSearchContext(
    string RootPath,
    UsageSearchQuery Query,
    IReadOnlyDictionary<string, string> FilesByPath);

public sealed class UsageLanguageSearchResult
{
    public UsageLanguageSearchResult(string symbolName, IReadOnlyList<SymbolUsageEntry> usages)
    {
        SymbolName = symbolName;
        Usages = usages;
    }

    /// <summary>The symbol searched for, as resolved by the handler; empty when none was.</summary>
    public string SymbolName { get; }

    public IReadOnlyList<SymbolUsageEntry> Usages { get; }

    public static UsageLanguageSearchResult Empty { get; } = new(string.Empty, Array.Empty<SymbolUsageEntry>());
}
