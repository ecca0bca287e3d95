/*
 * Chooses among the given web search providers and runs the search through the chosen one.
 * Providers are copied into an array once, and Select filters them by IsAvailable on every call,
 * so the choice follows current configuration. A preferred name wins when that provider is
 * available. Otherwise the first available provider, in the order given to the constructor, is
 * used. IsEnabled is true whenever any provider is available.
 */
using Microsoft.Extensions.Logging;

namespace GarneTo.Cloud.ModelGateway.Tools;

public sealed class ManagedWebSearchService
{
    private readonly IReadOnlyList<IManagedWebSearchProvider> _providers;
    private readonly ILogger<ManagedWebSearchService>? _logger;

    public ManagedWebSearchService(
        IEnumerable<IManagedWebSearchProvider> providers,
        ILogger<ManagedWebSearchService>? logger = null)
    {
        _providers = providers.ToArray();
        _logger = logger;
    }

    public bool IsEnabled => Select() is not null;

    public IManagedWebSearchProvider? Select(string? preferred = null)
    {
        var available = _providers.Where(provider => provider.IsAvailable).ToArray();
        if (available.Length == 0) return null;
        if (!string.IsNullOrWhiteSpace(preferred))
        {
            // The match ignores case, so preferring "GLM" picks the provider named "glm"; an
            // unknown or unavailable name falls back to the first available provider without any
            // notice.
            var selected = available.FirstOrDefault(provider => string.Equals(provider.Name, preferred, StringComparison.OrdinalIgnoreCase));
            if (selected is not null) return selected;
        }
        return available[0];
    }

    public async Task<ManagedWebSearchResult> SearchAsync(
        string query,
        int maxResults,
        string? preferredProvider = null,
        CancellationToken cancellationToken = default)
    {
        var provider = Select(preferredProvider);
        if (provider is null)
        {
            // With nothing available, no exception is thrown; the result carries "none" as its
            // provider name.
            return ManagedWebSearchResult.Failed("none", "No managed web search provider is configured.");
        }

        // Failures come back as results rather than exceptions, so they are logged here and
        // returned unchanged; a null result is returned as a failed one.
        var result = await provider.SearchAsync(query, maxResults, cancellationToken).ConfigureAwait(false)
            ?? ManagedWebSearchResult.Failed(provider.Name, "The web search provider returned no result.");
        if (!result.Succeeded)
        {
            _logger?.LogWarning(
                "Managed web search failed. provider={Provider} error={Error}",
                provider.Name,
                result.Error);
        }
        return result;
    }
}
