/*
 * Makes images through the image endpoint of the OpenAI-compatible provider whose id is "glm",
 * using a fixed model. Settings are read again on each use, so the provider becomes available as
 * soon as the configuration gains an API key. A request POSTs the prompt and size, then keeps the
 * returned items that have a string url, up to the requested count. HTTP, JSON and URL errors,
 * non-success statuses and empty replies all come back as failed results.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.Tools.Media;

/// <summary>
/// Image generation through the OpenAI-compatible <c>images/generations</c> endpoint of the
/// configured provider whose id is <c>glm</c>. Unavailable when that provider has no API key.
/// </summary>
public sealed class GlmImageGenerationProvider : IImageGenerationProvider
{
    public const string HttpClientName = "GlmImageGeneration";
    private const string GlmProviderId = "glm";
    private const string ImageModel = "cogview-3-flash";
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<OpenAiCompatibleOptions> _options;
    private readonly ILogger<GlmImageGenerationProvider>? _logger;

    public GlmImageGenerationProvider(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<OpenAiCompatibleOptions> options,
        ILogger<GlmImageGenerationProvider>? logger = null)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _logger = logger;
    }

    public string Name => GlmProviderId;

    /// <summary>
    /// A fixed priority value, compared by whoever chooses among image providers.
    /// </summary>
    public int Priority => 10;

    /// <summary>
    /// Read through CurrentValue on each call, so reloaded settings apply without a restart.
    /// </summary>
    public bool IsAvailable => !string.IsNullOrWhiteSpace(Config()?.ApiKey);

    private OpenAiCompatibleProviderConfig? Config() =>
        _options.CurrentValue.Providers?.FirstOrDefault(provider =>
            string.Equals(provider.ProviderId, GlmProviderId, StringComparison.OrdinalIgnoreCase));

    public async Task<ImageGenerationResult> GenerateAsync(ImageGenerationRequest request, CancellationToken cancellationToken = default)
    {
        var config = Config();
        if (config is null || string.IsNullOrWhiteSpace(config.ApiKey))
        {
            return Failed("GLM API key not configured.");
        }

        if (string.IsNullOrWhiteSpace(request.Prompt))
        {
            return Failed("An image prompt is required.");
        }

        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            // The trailing slash makes the relative path append to the base path instead of
            // replacing its last segment: a base ending in /v4 becomes /v4/images/generations.
            using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(config.BaseUrl.TrimEnd('/') + "/"), "images/generations"));
            // The key is sent as a bearer token. TryAddWithoutValidation skips header format
            // checks.
            message.Headers.TryAddWithoutValidation("Authorization", $"Bearer {config.ApiKey}");
            // The size defaults to 1024x1024 when the request leaves it null.
            message.Content = JsonContent.Create(new { model = ImageModel, prompt = request.Prompt, size = request.Size ?? "1024x1024" });
            using var response = await client.SendAsync(message, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Only the status code is reported, and the body that was read is not included.
                return Failed($"GLM image generation failed with status {(int)response.StatusCode}.");
            }

            using var document = JsonDocument.Parse(body);
            // Items without a string url are skipped. The count is at least 1, so Count 0 or below
            // still takes the first image.
            var images = document.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array
                ? data.EnumerateArray()
                    .Where(item => item.TryGetProperty("url", out var url) && url.ValueKind == JsonValueKind.String)
                    .Select(item => new GeneratedImage
                    {
                        Url = item.GetProperty("url").GetString(),
                        RevisedPrompt = item.TryGetProperty("revised_prompt", out var revised) && revised.ValueKind == JsonValueKind.String ? revised.GetString() : null
                    })
                    .Take(Math.Max(1, request.Count))
                    .ToArray()
                : Array.Empty<GeneratedImage>();
            // A reply with no usable images counts as a failure, even with a success status.
            return images.Length == 0
                ? Failed("GLM image generation returned no images.")
                : new ImageGenerationResult { ProviderName = GlmProviderId, Succeeded = true, Images = images };
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
        {
            _logger?.LogWarning(exception, "GLM image generation failed.");
            return Failed(exception.Message);
        }
    }

    private static ImageGenerationResult Failed(string error)
        => new() { ProviderName = GlmProviderId, Succeeded = false, Error = error };
}
