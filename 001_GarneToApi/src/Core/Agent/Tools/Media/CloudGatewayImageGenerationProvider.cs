/*
 * Generates images by posting the prompt to a cloud model gateway and mapping the JSON reply into
 * an ImageGenerationResult. IsAvailable reads the current options and the ambient access tier on
 * every call, so configuration changes take effect without rebuilding the provider. GenerateAsync
 * builds the request, attaches the caller's credentials through ForwardCallerToken, and turns
 * non-success statuses, empty replies and exceptions into failed results through Failed. The one
 * exception it lets escape is ManagedCreditsExhaustedException, raised when the gateway answers
 * with a payment-required status and the insufficient_credits code.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent.Media;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Contracts.Cloud;

namespace GarneTo.Api.Core.Agent.Tools.Media;

public sealed class CloudGatewayImageGenerationProvider : IImageGenerationProvider
{
    /// <summary>
    /// The name under which the HTTP client is requested from IHttpClientFactory; whatever is
    /// registered under the same name sets that client up.
    /// </summary>
    public const string HttpClientName = "CloudGatewayImageGeneration";
    /// <summary>
    /// A relative path, combined with the configured base URL for each request.
    /// </summary>
    private const string ImagesPath = "api/model-gateway/v1/images";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, for both the request body
    /// and the gateway's replies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<CloudGatewayOptions> _options;
    private readonly IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// Optional; when it is absent or holds no token, the incoming request's Authorization header
    /// is forwarded instead.
    /// </summary>
    private readonly ICloudAccessTokenContext? _cloudAccessTokenContext;
    private readonly Microsoft.Extensions.Logging.ILogger<CloudGatewayImageGenerationProvider>? _logger;

    public CloudGatewayImageGenerationProvider(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<CloudGatewayOptions> options,
        IHttpContextAccessor httpContextAccessor,
        Microsoft.Extensions.Logging.ILogger<CloudGatewayImageGenerationProvider>? logger = null,
        ICloudAccessTokenContext? cloudAccessTokenContext = null)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _httpContextAccessor = httpContextAccessor;
        _cloudAccessTokenContext = cloudAccessTokenContext;
        _logger = logger;
    }

    public string Name => "cloud";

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

            // Once enabled with a BaseUrl, the provider is available unless the ambient tier is
            // ByokExternal, and then only if ForceManaged is set; a missing ambient context counts
            // as available.
            return AccessTierAmbientContext.Current?.Tier != AccessTier.ByokExternal || options.ForceManaged;
        }
    }

    public async Task<ImageGenerationResult> GenerateAsync(
        ImageGenerationRequest request,
        CancellationToken cancellationToken = default)
    {
        var options = _options.CurrentValue;
        // Only BaseUrl is checked again here; the Enabled flag is not.
        if (string.IsNullOrWhiteSpace(options.BaseUrl))
        {
            return Failed("CloudGateway BaseUrl is not configured.");
        }

        if (string.IsNullOrWhiteSpace(request.Prompt))
        {
            return Failed("An image prompt is required.");
        }

        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            // Trailing slashes are trimmed and exactly one is added so the base keeps its last
            // path segment; without the final slash, combining with the relative ImagesPath would
            // replace that segment instead of appending after it.
            var message = new HttpRequestMessage(
                HttpMethod.Post,
                new Uri(new Uri(options.BaseUrl.Trim().TrimEnd('/') + "/"), ImagesPath))
            {
                // Two fresh identifiers are generated for every call, one of them prefixed with
                // "local-".
                Content = JsonContent.Create(
                    new ImageGenerationGatewayRequest(
                        request.Prompt,
                        $"local-{Guid.NewGuid():n}",
                        Guid.NewGuid().ToString("n"),
                        request.Size,
                        request.Count),
                    options: JsonOptions)
            };
            ForwardCallerToken(message);

            using var response = await client.SendAsync(message, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // A 402 carrying the insufficient_credits code throws here; any other failing
                // status, or a 402 without that code, falls through to a failed result that names
                // the numeric status.
                await ThrowIfCreditsAreExhaustedAsync(response, cancellationToken).ConfigureAwait(false);
                return Failed($"Cloud image generation failed with status {(int)response.StatusCode}.");
            }

            var body = await response.Content
                .ReadFromJsonAsync<ImageGenerationGatewayResponse>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            // A null body, a false success flag or an empty image list all count as failure; the
            // gateway's own error text is used when present.
            if (body is null || !body.Succeeded || body.Images.Count == 0)
            {
                return Failed(body?.Error ?? "Cloud image generation returned no images.");
            }

            return new ImageGenerationResult
            {
                ProviderName = body.ProviderName,
                Succeeded = true,
                Images = body.Images
                    .Select(image => new GeneratedImage
                    {
                        Url = image.Url,
                        RevisedPrompt = image.RevisedPrompt
                    })
                    .ToArray()
            };
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Rethrown so the credits condition reaches the caller instead of being flattened into
            // a failed result by the general catch below.
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Cloud image generation failed.");
            return Failed(ex.Message);
        }
    }

    private static async Task ThrowIfCreditsAreExhaustedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.StatusCode != System.Net.HttpStatusCode.PaymentRequired)
        {
            return;
        }

        // The body is read as a string first so that a JsonException from unexpected content can
        // be swallowed, leaving the caller's generic status failure in place.
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var error = JsonSerializer.Deserialize<CloudToolError>(content, JsonOptions);
            if (string.Equals(error?.Code, "insufficient_credits", StringComparison.OrdinalIgnoreCase))
            {
                // Thrown inside the try but not caught by it, since that block handles only
                // JsonException.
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
        // A token from the access-token context takes precedence and is sent as a Bearer
        // credential.
        var token = _cloudAccessTokenContext?.CurrentAccessToken;
        if (!string.IsNullOrWhiteSpace(token))
        {
            message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            return;
        }

        var authorization = _httpContextAccessor.HttpContext?.Request.Headers.Authorization.ToString();
        if (!string.IsNullOrWhiteSpace(authorization))
        {
            // The incoming header is copied verbatim without parsing, so its scheme is kept; with
            // neither source the request goes out with no Authorization header.
            message.Headers.TryAddWithoutValidation("Authorization", authorization);
        }
    }

    private static ImageGenerationResult Failed(string error)
    {
        return new ImageGenerationResult
        {
            ProviderName = "cloud",
            Succeeded = false,
            Error = error
        };
    }

    private sealed record CloudToolError(string Code, string Message);
}
