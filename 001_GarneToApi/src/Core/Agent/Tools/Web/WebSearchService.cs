namespace GarneTo.Api.Core.Agent.Tools.Web;

/// <summary>
/// Runs a web search on the available providers in priority order and returns the first
/// successful answer; when every provider fails, the last failure is returned.
/// </summary>
public sealed class WebSearchService
{
    private readonly IReadOnlyList<IWebSearchProvider> _providers;
    private readonly ILogger<WebSearchService>? _logger;

    public WebSearchService(IEnumerable<IWebSearchProvider> providers, ILogger<WebSearchService>? logger = null)
    {
        // Sorted once, here; OrderBy is stable, so equal priorities keep the order the providers
        // were given in, and a Priority that changes later does not reorder them.
        _providers = providers.OrderBy(provider => provider.Priority).ToArray();
        _logger = logger;
    }

    public bool IsAvailable => _providers.Any(provider => provider.IsAvailable);

    public async Task<WebSearchResults> SearchAsync(string query, int maxResults = 5, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            // Never sent to a provider; a null query is reported as an empty one.
            return new WebSearchResults { Query = query ?? string.Empty, Error = "A search query is required." };
        }

        WebSearchResults? last = null;
        // IsAvailable is read again on every search, so a provider can drop out or come back
        // between calls.
        foreach (var provider in _providers.Where(provider => provider.IsAvailable))
        {
            last = await provider.SearchAsync(query, maxResults, cancellationToken).ConfigureAwait(false);
            if (last.Succeeded)
            {
                return last;
            }

            _logger?.LogInformation("Web search provider {Provider} failed: {Error}", provider.Name, last.Error);
        }

        // last is null only when no provider was available.
        return last ?? new WebSearchResults { Query = query, Error = "No web search provider is available." };
    }
}
