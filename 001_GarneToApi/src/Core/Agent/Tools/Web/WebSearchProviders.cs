/*
 * Holds three search providers and a shared failure builder. Each reports a Name, Priority and
 * IsAvailable, and SearchAsync turns an HTTP answer into WebSearchResults: the HTML provider
 * scrapes result links and snippets with regular expressions, the Brave one reads web.results from
 * JSON, and the DeepSeek one posts through DeepSeekWebFetcher.PostAsync and reads results at the
 * root. All three report zero items as a failure rather than an empty success, and each maps the
 * exception types in its filter to a failure through WebSearchFailure.Of while the caller's token
 * is not cancelled.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Tools.Web;

/// <summary>
/// Keyless search through DuckDuckGo's HTML results page; the last provider tried.
/// </summary>
public sealed partial class DuckDuckGoSearchProvider(IHttpClientFactory httpClientFactory, IConfiguration configuration) : IWebSearchProvider
{
    public string Name => "duckduckgo";
    public int Priority => 40;
    public bool IsAvailable => true;

    public async Task<WebSearchResults> SearchAsync(string query, int maxResults, CancellationToken cancellationToken = default)
    {
        try
        {
            // A configured WebSearch:DuckDuckGoUrl replaces the default; an empty value falls back
            // to it.
            var baseUrl = configuration["WebSearch:DuckDuckGoUrl"] is { Length: > 0 } url ? url : "https://html.duckduckgo.com/html/";
            // Uses the named client of WebContentFetcher; the query is percent-encoded before
            // being appended.
            using var response = await httpClientFactory.CreateClient(WebContentFetcher.HttpClientName)
                .GetAsync($"{baseUrl}?q={Uri.EscapeDataString(query)}", cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return WebSearchFailure.Of(query, Name, $"DuckDuckGo answered status {(int)response.StatusCode}.");
            var html = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Snippets pair with links by position: the third link takes the third snippet, and
            // links beyond the snippet count get an empty one.
            var snippets = SnippetPattern().Matches(html).Select(m => Text(m.Groups[1].Value)).ToArray();
            // The http filter runs before Take, so maxResults counts only kept links, and a
            // maxResults of zero or less still allows one.
            var items = LinkPattern().Matches(html).Select((m, i) => new WebSearchResultItem
            {
                Url = Target(m.Groups[1].Value),
                Title = Text(m.Groups[2].Value),
                Snippet = i < snippets.Length ? snippets[i] : string.Empty
            }).Where(item => item.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase)).Take(Math.Max(1, maxResults)).ToArray();
            return items.Length == 0
                ? WebSearchFailure.Of(query, Name, "DuckDuckGo returned no search results.")
                : new WebSearchResults { Query = query, ProviderName = Name, Succeeded = true, Items = items };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // The && covers the whole type pattern, so an exception raised after the caller's
            // token was cancelled propagates.
            return WebSearchFailure.Of(query, Name, ex.Message);
        }
    }

    /// <summary>Result links go through DuckDuckGo's redirect; the real address is its uddg parameter.</summary>
    private static string Target(string href)
    {
        // HTML-decoding first turns &amp; into &, so the search for & below finds where the
        // parameter ends.
        href = WebUtility.HtmlDecode(href);
        var marker = href.IndexOf("uddg=", StringComparison.Ordinal);
        // A href without the parameter is returned as it stands; the http filter then decides
        // whether it is kept.
        if (marker < 0) return href;
        // 5 is the length of uddg=; the value runs to the next & or the end and is then
        // percent-decoded.
        var value = href[(marker + 5)..];
        var end = value.IndexOf('&');
        return Uri.UnescapeDataString(end < 0 ? value : value[..end]);
    }

    /// <summary>
    /// Tags are removed before entities are decoded, so an encoded &amp;lt;b&amp;gt; survives as
    /// literal text.
    /// </summary>
    private static string Text(string html) => WebUtility.HtmlDecode(TagPattern().Replace(html, string.Empty)).Trim();

    /// <summary>
    /// Singleline lets the lazy .*? match across newlines up to the first closing anchor; the class
    /// attribute must come before href in the tag.
    /// </summary>
    [GeneratedRegex("<a[^>]*class=\"result__a\"[^>]*href=\"([^\"]+)\"[^>]*>(.*?)</a>", RegexOptions.Singleline)]
    private static partial Regex LinkPattern();

    /// <summary>
    /// Captures the snippet anchor's inner HTML up to its first closing anchor tag.
    /// </summary>
    [GeneratedRegex("class=\"result__snippet\"[^>]*>(.*?)</a>", RegexOptions.Singleline)]
    private static partial Regex SnippetPattern();

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex TagPattern();
}

/// <summary>
/// Brave Search's web API; available when BraveSearch:ApiKey is set.
/// </summary>
public sealed class BraveSearchProvider(IHttpClientFactory httpClientFactory, IConfiguration configuration) : IWebSearchProvider
{
    public string Name => "brave";
    public int Priority => 30;
    /// <summary>
    /// Availability depends only on the key; the base URL has a default.
    /// </summary>
    public bool IsAvailable => !string.IsNullOrWhiteSpace(configuration["BraveSearch:ApiKey"]);

    public async Task<WebSearchResults> SearchAsync(string query, int maxResults, CancellationToken cancellationToken = default)
    {
        // Checked again so a direct call without the key returns a failure before the key is read
        // below.
        if (!IsAvailable) return WebSearchFailure.Of(query, Name, "Brave Search API key not configured.");
        try
        {
            var baseUrl = configuration["BraveSearch:BaseUrl"] is { Length: > 0 } url ? url : "https://api.search.brave.com/res/v1/web/search";
            // The requested count is clamped to 1..20, while Take below uses maxResults with only
            // a floor of one: a maxResults of 50 asks for 20.
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}?q={Uri.EscapeDataString(query)}&count={Math.Clamp(maxResults, 1, 20)}");
            // The key is trimmed before being sent in the header.
            request.Headers.TryAddWithoutValidation("X-Subscription-Token", configuration["BraveSearch:ApiKey"]!.Trim());
            request.Headers.Accept.ParseAdd("application/json");
            using var response = await httpClientFactory.CreateClient(WebContentFetcher.HttpClientName).SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return WebSearchFailure.Of(query, Name, $"Brave search failed with status {(int)response.StatusCode}.");
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // A missing web or results property, or results that isn't an array, gives no items
            // and so a failure; entries without a string url are skipped.
            var items = document.RootElement.TryGetProperty("web", out var web) && web.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array
                ? results.EnumerateArray()
                    .Where(r => r.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String)
                    .Select(r => new WebSearchResultItem
                    {
                        Url = r.GetProperty("url").GetString()!,
                        Title = r.TryGetProperty("title", out var t) ? t.GetString() ?? string.Empty : string.Empty,
                        Snippet = r.TryGetProperty("description", out var d) ? d.GetString() ?? string.Empty : string.Empty
                    }).Take(Math.Max(1, maxResults)).ToArray()
                : [];
            return items.Length == 0
                ? WebSearchFailure.Of(query, Name, "Brave returned no search results.")
                : new WebSearchResults { Query = query, ProviderName = Name, Succeeded = true, Items = items };
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // The && covers the whole type pattern, so nothing is caught once the caller's token
            // is cancelled.
            return WebSearchFailure.Of(query, Name, ex.Message);
        }
    }
}

/// <summary>
/// Search through the DeepSeek web tools host named by DeepSeek:WebToolsBaseUrl (POST /search with
/// the query, the DeepSeek key as bearer); unavailable while that address or the key is unset.
/// </summary>
public sealed class DeepSeekSearchProvider(DeepSeekWebFetcher tools) : IWebSearchProvider
{
    public string Name => "deepseek";
    /// <summary>
    /// The lowest number among the search providers here, against 20, 30 and 40 for the others.
    /// </summary>
    public int Priority => 15;
    /// <summary>
    /// Shares the fetcher's configuration check, so search and fetch through this host are
    /// available together.
    /// </summary>
    public bool IsAvailable => tools.IsAvailable;

    public async Task<WebSearchResults> SearchAsync(string query, int maxResults, CancellationToken cancellationToken = default)
    {
        try
        {
            // count is clamped to 1..50, wider than Brave's 1..20; an unconfigured host throws
            // InvalidOperationException from PostAsync, caught below.
            using var document = await tools.PostAsync("search", new { query, count = Math.Clamp(maxResults, 1, 50) }, cancellationToken).ConfigureAwait(false);
            // Reads results at the root and takes the snippet property rather than description.
            var items = document.RootElement.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array
                ? results.EnumerateArray()
                    .Where(r => r.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String)
                    .Select(r => new WebSearchResultItem
                    {
                        Url = r.GetProperty("url").GetString()!,
                        Title = r.TryGetProperty("title", out var t) ? t.GetString() ?? string.Empty : string.Empty,
                        Snippet = r.TryGetProperty("snippet", out var s) ? s.GetString() ?? string.Empty : string.Empty
                    }).Take(Math.Max(1, maxResults)).ToArray()
                : [];
            return items.Length == 0
                ? WebSearchFailure.Of(query, Name, "DeepSeek returned no search results.")
                : new WebSearchResults { Query = query, ProviderName = Name, Succeeded = true, Items = items };
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // As with the other providers, the && covers every listed type, so a cancelled
            // caller's exception propagates.
            return WebSearchFailure.Of(query, Name, ex.Message);
        }
    }
}

/// <summary>
/// Builds the failed result the three providers share, so each failure carries the provider's own
/// name and error text.
/// </summary>
internal static class WebSearchFailure
{
    public static WebSearchResults Of(string query, string provider, string error)
        => new() { Query = query, ProviderName = provider, Succeeded = false, Error = error };
}
