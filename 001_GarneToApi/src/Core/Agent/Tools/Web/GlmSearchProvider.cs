/*
 * Runs web searches against the web_search endpoint of the provider whose id matches "glm" in the
 * OpenAI-compatible options. Config reads the current options on each call, so IsAvailable and
 * SearchAsync both see configuration changes. SearchAsync builds and sends the POST request, and
 * Parse turns the JSON reply into result items. A missing key, an HTTP error, bad JSON or a caught
 * exception comes back as an unsuccessful result built by Failed rather than being thrown.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.Tools.Web;

/// <summary>
/// Web search through the <c>web_search</c> endpoint of the configured OpenAI-compatible
/// provider whose id is <c>glm</c>. Unavailable when that provider has no API key.
/// </summary>
public sealed class GlmSearchProvider : IWebSearchProvider
{
    private const string GlmProviderId = "glm";
    private const string SearchEngine = "search_pro_bing";
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<OpenAiCompatibleOptions> _options;
    private readonly Microsoft.Extensions.Logging.ILogger<GlmSearchProvider>? _logger;

    public GlmSearchProvider(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<OpenAiCompatibleOptions> options,
        Microsoft.Extensions.Logging.ILogger<GlmSearchProvider>? logger = null)
        { _httpClientFactory = httpClientFactory; _options = options; _logger = logger; }

    public string Name => GlmProviderId;
    public int Priority => 10;
    public bool IsAvailable { get { var c = Config(); return c is not null && !string.IsNullOrWhiteSpace(c.ApiKey); } }

    /// <summary>
    /// Matches ProviderId case-insensitively and returns null when Providers is null or has no glm
    /// entry; if several entries share the id, the first one wins.
    /// </summary>
    private OpenAiCompatibleProviderConfig? Config() =>
        _options.CurrentValue.Providers?.FirstOrDefault(provider =>
            string.Equals(provider.ProviderId, GlmProviderId, StringComparison.OrdinalIgnoreCase));

    public async Task<WebSearchResults> SearchAsync(string query, int maxResults, CancellationToken cancellationToken = default)
    {
        // Repeats the availability check, so a caller that skips IsAvailable still gets a failed
        // result instead of a request with no key.
        var c = Config();
        if (c is null || string.IsNullOrWhiteSpace(c.ApiKey))
            return Failed(query, "GLM API key not configured.");
        try
        {
            var client = _httpClientFactory.CreateClient("AgentWebFetch");
            var url = new Uri(new Uri(c.BaseUrl.TrimEnd('/') + "/"), "web_search");
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {c.ApiKey}");
            // count is kept within 1 to 50, so a maxResults of 0 sends 1 and a maxResults of 80
            // sends 50.
            req.Content = JsonContent.Create(new { search_engine = SearchEngine, search_query = query, count = Math.Clamp(maxResults, 1, 50) });
            using var resp = await client.SendAsync(req, cancellationToken).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return Failed(query, $"GLM search failed with status {(int)resp.StatusCode}.");
            return Parse(query, body, maxResults);
        }
        catch (Exception ex)
        {
            // Catches every exception, including cancellation and JSON errors thrown inside Parse,
            // and returns its message as the failure.
            _logger?.LogWarning(ex, "GLM web search failed; falling back to another provider.");
            return Failed(query, ex.Message);
        }
    }

    private static WebSearchResults Parse(string query, string body, int maxResults)
    {
        using var doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty("search_result", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return Failed(query, "GLM returned no search results.");
        var items = new List<WebSearchResultItem>();
        foreach (var element in arr.EnumerateArray())
        {
            // Use `link`, with `url` as a fallback.
            var link = Text(element, "link") ?? Text(element, "url");
            // Entries with no string link or url are skipped. The title falls back to the link,
            // and the snippet falls back to content, then snippet, then empty.
            if (!string.IsNullOrWhiteSpace(link))
                items.Add(new WebSearchResultItem { Title = Text(element, "title") ?? link, Url = link!,
                    Snippet = Text(element, "content") ?? Text(element, "snippet") ?? string.Empty });
        }
        if (items.Count == 0) return Failed(query, "GLM returned no search results.");
        // Keeps at most maxResults items, but never fewer than one: maxResults 0 keeps the first
        // item.
        return new WebSearchResults { Query = query, ProviderName = GlmProviderId, Succeeded = true, Items = items.Take(Math.Max(1, maxResults)).ToArray() };
    }

    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static WebSearchResults Failed(string query, string error)
        => new() { Query = query, ProviderName = GlmProviderId, Succeeded = false, Error = error };
}
