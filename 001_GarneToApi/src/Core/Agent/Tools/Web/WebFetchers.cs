/*
 * Holds a fetcher that asks a remote web tools host for a page, and one that puts it behind the
 * direct WebContentFetcher. DeepSeekWebFetcher checks the access policy itself and then calls
 * PostAsync, which the search provider for the same host also uses. PreferredWebContentFetcher
 * runs the direct fetch and falls back only when that failed, the host is configured and the
 * policy allows the URL.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.Tools.Web;

/// <summary>
/// Fetches a page through the DeepSeek web tools host named by DeepSeek:WebToolsBaseUrl (POST
/// /fetch with the url, the DeepSeek key as bearer); unavailable while that address or the key is
/// unset. The url passes the same access policy as a direct fetch.
/// </summary>
public sealed class DeepSeekWebFetcher(IHttpClientFactory httpClientFactory, IOptions<DeepSeekOptions> options, IConfiguration configuration) : IWebContentFetcher
{
    public const string HttpClientName = "DeepSeekWebTools";

    /// <summary>
    /// Read from configuration on each access rather than stored in a field.
    /// </summary>
    private string? BaseUrl => configuration["DeepSeek:WebToolsBaseUrl"];

    public bool IsAvailable => !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(options.Value.ApiKey);

    public async Task<WebFetchResult> FetchAsync(string url, CancellationToken cancellationToken = default)
    {
        var decision = WebAccessPolicy.Evaluate(url);
        if (!decision.Allowed) return new WebFetchResult { Url = url, FinalUrl = url, Error = decision.Reason };
        try
        {
            using var document = await PostAsync("fetch", new { url }, cancellationToken).ConfigureAwait(false);
            var page = document.RootElement;
            // Missing or non-string properties read as empty, so a sparse answer still yields a
            // succeeded result, possibly with empty text.
            string Read(string name) => page.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : string.Empty;
            var text = Read("text");
            // FinalUrl falls back to the requested URL when the host returns none; Truncated
            // compares the raw text length with the 40,000 limit.
            return new WebFetchResult
            {
                Succeeded = true, Url = url, FinalUrl = Read("url") is { Length: > 0 } final ? final : url,
                ContentType = Read("contentType"), Title = Read("title"),
                Text = WebContentExtractor.Truncate(text, 40_000), Truncated = text.Length > 40_000
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // The && applies to the whole type pattern, so once the caller's token is cancelled
            // nothing is caught here; an unconfigured host arrives as InvalidOperationException
            // from PostAsync and becomes a failed result.
            return new WebFetchResult { Url = url, FinalUrl = url, Error = ex.Message };
        }
    }

    internal async Task<JsonDocument> PostAsync(string route, object body, CancellationToken cancellationToken)
    {
        // Throws rather than returning a result; both callers' filters turn this into a failure.
        if (!IsAvailable) throw new InvalidOperationException("DeepSeek web tools are not configured.");
        // The trailing slash makes the route resolve under the base path instead of replacing its
        // last segment.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(BaseUrl!.TrimEnd('/') + "/"), route)) { Content = JsonContent.Create(body) };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", options.Value.ApiKey.Trim());
        using var response = await httpClientFactory.CreateClient(HttpClientName).SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A non-success status becomes an HttpRequestException, which the callers' filters also
        // catch.
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"DeepSeek web tools answered status {(int)response.StatusCode}.");
        // The caller owns the returned JsonDocument; both callers dispose it with using.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
    }
}

/// <summary>
/// Fetches directly first; when the page can't be had that way, tries the DeepSeek web tools if
/// they are available.
/// </summary>
public sealed class PreferredWebContentFetcher(WebContentFetcher direct, DeepSeekWebFetcher deepSeek) : IWebContentFetcher
{
    public async Task<WebFetchResult> FetchAsync(string url, CancellationToken cancellationToken = default)
    {
        var result = await direct.FetchAsync(url, cancellationToken).ConfigureAwait(false);
        // Returns the direct result when it succeeded, when the host isn't configured, or when the
        // policy refuses the URL, so a refused URL is never sent to the host.
        if (result.Succeeded || !deepSeek.IsAvailable || !WebAccessPolicy.Evaluate(url).Allowed) return result;
        var fallback = await deepSeek.FetchAsync(url, cancellationToken).ConfigureAwait(false);
        // When the fallback also fails, the caller sees the direct attempt's error.
        return fallback.Succeeded ? fallback : result;
    }
}
