/*
 * Follows a URL hop by hop, evaluating the access policy before each request and resolving
 * Location headers itself, then reads the final body and reduces it to a title and text through
 * WebContentExtractor, capped at MaxTextChars.
 */
namespace GarneTo.Api.Core.Agent.Tools.Web;

/// <summary>
/// Fetches a public page for the agent and returns its readable text. Every hop, redirects
/// included, is checked against <see cref="WebAccessPolicy"/>, so a public URL cannot bounce the
/// fetch to a private address; the named client does not follow redirects itself.
/// </summary>
public sealed class WebContentFetcher : IWebContentFetcher
{
    public const string HttpClientName = "AgentWebFetch";
    private const int MaxRedirects = 5;
    private const int MaxTextChars = 40_000;

    private readonly IHttpClientFactory _httpClientFactory;

    public WebContentFetcher(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<WebFetchResult> FetchAsync(string url, CancellationToken cancellationToken = default)
    {
        var client = _httpClientFactory.CreateClient(HttpClientName);
        var current = url;
        try
        {
            // hop runs from 0 to 5, so at most six requests: the first plus five redirects; a
            // further redirect falls out of the loop to the error below.
            for (var hop = 0; hop <= MaxRedirects; hop++)
            {
                var decision = WebAccessPolicy.Evaluate(current);
                if (!decision.Allowed || decision.Uri is null)
                {
                    return new WebFetchResult { Url = url, FinalUrl = current, Error = decision.Reason };
                }

                // ResponseHeadersRead lets a redirect be handled from its headers without
                // downloading its body.
                using var response = await client.GetAsync(decision.Uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                var status = (int)response.StatusCode;
                // A 3xx without a Location header isn't followed; it falls through and comes back
                // as a page that did not succeed.
                if (status is >= 300 and < 400 && response.Headers.Location is { } location)
                {
                    // A relative Location resolves against the URL just requested, and the result
                    // is checked by the policy on the next pass.
                    current = new Uri(decision.Uri, location).ToString();
                    continue;
                }

                var contentType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                // Whether the body is handled as HTML is decided by the media type alone.
                var extracted = WebContentExtractor.Extract(body, contentType.Contains("html", StringComparison.OrdinalIgnoreCase));
                var text = WebContentExtractor.Truncate(extracted.Text, MaxTextChars);
                // A non-2xx page still returns its extracted text, marked not succeeded with the
                // status in Error; Truncated compares the length before and after Truncate.
                return new WebFetchResult
                {
                    Succeeded = response.IsSuccessStatusCode,
                    Url = url,
                    FinalUrl = decision.Uri.ToString(),
                    StatusCode = status,
                    ContentType = contentType,
                    Title = extracted.Title,
                    Text = text,
                    Truncated = text.Length < extracted.Text.Length,
                    Error = response.IsSuccessStatusCode ? null : $"The page answered with status {status}."
                };
            }

            return new WebFetchResult { Url = url, FinalUrl = current, Error = $"More than {MaxRedirects} redirects." };
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or UriFormatException or InvalidOperationException)
        {
            // Only the listed exception types become failed results; others propagate. FinalUrl
            // reports the hop that was reached when it failed.
            return new WebFetchResult { Url = url, FinalUrl = current, Error = exception.Message };
        }
    }
}
