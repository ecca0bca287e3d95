/*
 * Holds one web search result as its title, URL and snippet.
 */
namespace GarneTo.Contracts.Cloud;

public sealed record WebSearchGatewayItem(
    string Title,
    string Url,
    string Snippet);
