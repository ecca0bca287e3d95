/*
 * Reports a web search outcome: query, provider, success flag, result items, optional error.
 */
using System.Collections.Generic;

namespace GarneTo.Contracts.Cloud;

public sealed record WebSearchGatewayResponse(
    string Query,
    string ProviderName,
    bool Succeeded,
    IReadOnlyList<WebSearchGatewayItem> Items,
    string? Error = null);
