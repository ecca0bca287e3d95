/*
 * Defines the search item and the result shared by providers and the service; Failed builds an
 * unsuccessful result with no items and an error message.
 */
namespace GarneTo.Cloud.ModelGateway.Tools;

public sealed record ManagedWebSearchItem(string Title, string Url, string Snippet);

public sealed record ManagedWebSearchResult(
    string ProviderName,
    bool Succeeded,
    IReadOnlyList<ManagedWebSearchItem> Items,
    string? Error = null)
{
    public static ManagedWebSearchResult Failed(string provider, string error)
        => new(provider, false, Array.Empty<ManagedWebSearchItem>(), error);
}
