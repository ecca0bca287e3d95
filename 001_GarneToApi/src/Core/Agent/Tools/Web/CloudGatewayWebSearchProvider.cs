/*
 * Sends a search query to the cloud gateway over HTTP and maps its JSON answer into
 * WebSearchResults. IsAvailable gates use on configuration and the ambient access tier;
 * SearchAsync builds the URL from the configured base, attaches the caller's token through
 * ForwardCallerToken, and turns a non-success status, an empty or failed body, or any other
 * exception into a failed result through Failed. A 402 answer is first read by
 * ThrowIfCreditsAreExhaustedAsync, which throws only for the insufficient-credits code, and that
 * exception alone is let through the catch-all.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Contracts.Cloud;

namespace GarneTo.Api.Core.Agent.Tools.Web;

/// <summary>
/// Search provider that posts queries to the cloud gateway's web-search endpoint. A failure comes
/// back as a failed result, except running out of credits, which is thrown.
/// </summary>
public sealed class CloudGatewayWebSearchProvider : IWebSearchProvider
{
    public const string HttpClientName = "CloudGatewayWebSearch";
    private const string SearchPath = "api/model-gateway/v1/web-search";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, for the request
    /// body and both parsed answers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<CloudGatewayOptions> _options;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ICloudAccessTokenContext? _cloudAccessTokenContext;
    private readonly Microsoft.Extensions.Logging.ILogger<CloudGatewayWebSearchProvider>? _logger;

    public CloudGatewayWebSearchProvider(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<CloudGatewayOptions> options,
        IHttpContextAccessor httpContextAccessor,
        Microsoft.Extensions.Logging.ILogger<CloudGatewayWebSearchProvider>? logger = null,
        ICloudAccessTokenContext? cloudAccessTokenContext = null)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _httpContextAccessor = httpContextAccessor;
        _cloudAccessTokenContext = cloudAccessTokenContext;
        _logger = logger;
    }

    public string Name => "cloud";

    /// <summary>
    /// Ranks this provider among the others: below brave at 30 and duckduckgo at 40, above deepseek
    /// at 15.
    /// </summary>
    public int Priority => 20;

    public bool IsAvailable
    {
        get
        {
            var options = _options.CurrentValue;
            if (!options.Enabled || string.IsNullOrWhiteSpace(options.BaseUrl))
            {
                return false;
            }

            // When the ambient tier is ByokExternal the gateway is offered only if ForceManaged is
            // set; with no ambient context Current is null, the comparison holds and the gateway
            // is offered.
            return AccessTierAmbientContext.Current?.Tier != AccessTier.ByokExternal || options.ForceManaged;
        }
    }

    public async Task<WebSearchResults> SearchAsync(string query, int maxResults, CancellationToken cancellationToken = default)
    {
        var options = _options.CurrentValue;
        // Checked again here, without the Enabled flag, so a caller that skips IsAvailable still
        // gets a failed result rather than an invalid URI.
        if (string.IsNullOrWhiteSpace(options.BaseUrl))
        {
            return Failed(query, "CloudGateway BaseUrl is not configured.");
        }

        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            var message = new HttpRequestMessage(
                HttpMethod.Post,
                new Uri(new Uri(options.BaseUrl.Trim().TrimEnd('/') + "/"), SearchPath))
            {
                // The result count is clamped to 1..20; the two GUIDs give each call fresh
                // identifiers, the first with a local- prefix.
                Content = JsonContent.Create(
                    new WebSearchGatewayRequest(
                        query,
                        $"local-{Guid.NewGuid():n}",
                        Guid.NewGuid().ToString("n"),
                        Math.Clamp(maxResults, 1, 20)),
                    options: JsonOptions)
            };
            ForwardCallerToken(message);

            using var response = await client.SendAsync(message, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Must run before the generic failure so a 402 carrying the credits code becomes
                // an exception rather than a failed result.
                await ThrowIfCreditsAreExhaustedAsync(response, cancellationToken).ConfigureAwait(false);
                return Failed(query, $"Cloud web search failed with status {(int)response.StatusCode}.");
            }

            var body = await response.Content
                .ReadFromJsonAsync<WebSearchGatewayResponse>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            // A successful status whose body reports failure or holds no items is still a failure;
            // the gateway's own error text is used when present.
            if (body is null || !body.Succeeded || body.Items.Count == 0)
            {
                return Failed(query, body?.Error ?? "Cloud web search returned no results.");
            }

            return new WebSearchResults
            {
                Query = query,
                ProviderName = body.ProviderName,
                Succeeded = true,
                Items = body.Items
                    .Select(item => new WebSearchResultItem { Title = item.Title, Url = item.Url, Snippet = item.Snippet })
                    .ToArray()
            };
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Rethrown here because the catch-all below turns everything else, cancellation
            // included, into a failed result.
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Cloud web search failed.");
            return Failed(query, ex.Message);
        }
    }

    private static async Task ThrowIfCreditsAreExhaustedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.StatusCode != System.Net.HttpStatusCode.PaymentRequired)
        {
            return;
        }

        // Read as text so a body that isn't the expected JSON only ends the check through the
        // JsonException catch; the method then returns and the caller reports the status.
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var error = JsonSerializer.Deserialize<CloudToolError>(content, JsonOptions);
            if (string.Equals(error?.Code, "insufficient_credits", StringComparison.OrdinalIgnoreCase))
            {
                // Thrown inside the try, but only JsonException is caught, so this escapes to
                // SearchAsync.
                throw new ManagedCreditsExhaustedException("you are out of credits, add credits to continue");
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// Re-stamps the signed-in user's cloud token on the outbound gateway call.
    /// </summary>
    private void ForwardCallerToken(
        HttpRequestMessage message)
    {
        // A token from the access-token context wins; only without one is the incoming request's
        // Authorization header copied, as received and whatever its scheme.
        var token = _cloudAccessTokenContext?.CurrentAccessToken;
        if (!string.IsNullOrWhiteSpace(token))
        {
            message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            return;
        }

        var authorization = _httpContextAccessor.HttpContext?.Request.Headers.Authorization.ToString();
        if (!string.IsNullOrWhiteSpace(authorization))
        {
            message.Headers.TryAddWithoutValidation("Authorization", authorization);
        }
    }

    /// <summary>
    /// Failures always carry the name cloud, matching Name, even when the gateway reported its own
    /// provider.
    /// </summary>
    private static WebSearchResults Failed(string query, string error)
        => new() { Query = query, ProviderName = "cloud", Succeeded = false, Error = error };

    private sealed record CloudToolError(string Code, string Message);
}
