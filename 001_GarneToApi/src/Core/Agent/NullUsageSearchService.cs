/*
 * Provides one shared usage search that never finds anything: Search echoes the queried symbol, or
 * an empty string when it is null, with an empty usage list.
 */
using System.Collections.Concurrent;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class NullUsageSearchService : IUsageSearchService
{
    public static readonly NullUsageSearchService Instance = new();

    private NullUsageSearchService()
    {
    }

    public UsageSearchResult Search(UsageSearchQuery query)
    {
        return new UsageSearchResult
        {
            Symbol = query.Symbol ?? string.Empty,
            Usages = Array.Empty<SymbolUsageEntry>()
        };
    }
}
