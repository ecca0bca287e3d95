/*
 * Runs a web search by posting the query to a configured HTTP endpoint and turning the JSON reply
 * into search items. Availability is read from the current options on each call, so settings
 * changes apply without rebuilding the object. SearchAsync checks availability and the query,
 * sends the request through a named client from the factory, and hands a successful body to Parse.
 * Inside SearchAsync every failure, thrown exceptions included, is returned as a failed result
 * instead of being thrown.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GarneTo.Cloud.ModelGateway.Tools;

public sealed class GlmManagedWebSearchProvider : IManagedWebSearchProvider
{
    /// <summary>
    /// Key passed to CreateClient, so whatever client is set up under this name is the one used.
    /// </summary>
    public const string HttpClientName = "GlmManagedWebSearch";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<ManagedWebSearchOptions> _options;
    private readonly ILogger<GlmManagedWebSearchProvider>? _logger;

    public GlmManagedWebSearchProvider(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<ManagedWebSearchOptions> options,
        ILogger<GlmManagedWebSearchProvider>? logger = null)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _logger = logger;
    }

    public string Name => "glm";

    /// <summary>
    /// The service skips this provider unless it is enabled and has a non-blank key and base URL.
    /// </summary>
    public bool IsAvailable
    {
        get
        {
            var options = _options.CurrentValue;
            return options.Enabled &&
                   !string.IsNullOrWhiteSpace(options.ApiKey) &&
                   !string.IsNullOrWhiteSpace(options.BaseUrl);
        }
    }

    public async Task<ManagedWebSearchResult> SearchAsync(
        string query,
        int maxResults,
        CancellationToken cancellationToken = default)
    {
        if (!IsAvailable)
        {
            return ManagedWebSearchResult.Failed(Name, "GLM web search is not configured.");
        }
        if (string.IsNullOrWhiteSpace(query))
        {
            return ManagedWebSearchResult.Failed(Name, "A search query is required.");
        }

        var options = _options.CurrentValue;
        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            // Trimming slashes and then adding one makes the base act as a directory, so
            // "web_search" is appended instead of replacing the last segment: bases ending in /api
            // and /api/ both resolve to /api/web_search.
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(options.BaseUrl.TrimEnd('/') + "/"), "web_search"));
            // The key is read per request, so a changed key applies to the next call.
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + options.ApiKey);
            // A blank engine falls back to the default. The requested count is clamped to 1..50,
            // so 0 sends 1 and 80 sends 50.
            request.Content = JsonContent.Create(new
            {
                search_engine = string.IsNullOrWhiteSpace(options.SearchEngine) ? ManagedWebSearchOptions.DefaultSearchEngine : options.SearchEngine,
                search_query = query,
                count = Math.Clamp(maxResults, 1, 50)
            });
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // The body is read before this check, but only the status code goes into the error.
            if (!response.IsSuccessStatusCode)
            {
                return ManagedWebSearchResult.Failed(Name, $"GLM web search failed with status {(int)response.StatusCode}.");
            }
            return Parse(body, maxResults);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "GLM web search failed.");
            return ManagedWebSearchResult.Failed(Name, ex.Message);
        }
    }

    /// <summary>
    /// Throws on malformed JSON; SearchAsync catches that. A missing or non-array search_result and
    /// an array with no usable rows give the same failure.
    /// </summary>
    internal static ManagedWebSearchResult Parse(string body, int maxResults)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        if (!root.TryGetProperty("search_result", out var rows) ||
            rows.ValueKind != JsonValueKind.Array)
        {
            return ManagedWebSearchResult.Failed("glm", "GLM returned no search results.");
        }

        var items = new List<ManagedWebSearchItem>();
        foreach (var row in rows.EnumerateArray())
        {
            // A row is kept only if it has a link, or a url when link is absent or not a string.
            // The title falls back to the URL, and the snippet falls back to content, then
            // snippet, then empty.
            var url = Text(row, "link") ?? Text(row, "url");
            if (string.IsNullOrWhiteSpace(url)) continue;
            items.Add(new ManagedWebSearchItem(
                Text(row, "title") ?? url,
                url,
                Text(row, "content") ?? Text(row, "snippet") ?? string.Empty));
        }
        // Take keeps at least one item, so maxResults 0 with three rows returns one. Unlike the
        // request count, it is not capped at 50.
        return items.Count > 0
            ? new ManagedWebSearchResult("glm", true, items.Take(Math.Max(1, maxResults)).ToArray())
            : ManagedWebSearchResult.Failed("glm", "GLM returned no search results.");
    }

    /// <summary>
    /// Returns null for a missing property or a non-string value such as a number or JSON null,
    /// which lets callers chain fallbacks with ??.
    /// </summary>
    private static string? Text(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }
}
