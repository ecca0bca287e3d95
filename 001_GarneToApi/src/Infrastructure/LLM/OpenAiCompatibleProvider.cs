/*
 * Adapts OpenAI-style endpoints described by OpenAiCompatibleProviderConfig, reusing
 * OpenAiChatWire for payloads, sending and parsing. The instance built by the public constructor
 * has no config. ForProvider and ForConnection return new instances that share its dependencies
 * and carry one config, and every call first checks for that config through Bound. Besides chat, a
 * bound instance can list model ids from the endpoint.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Options;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Any endpoint speaking the OpenAI chat protocol. The registered instance is unbound:
/// <see cref="ForProvider"/> binds it to a provider configured under OpenAiCompatible:Providers,
/// <see cref="ForConnection"/> to a connection the caller describes.
/// </summary>
public sealed class OpenAiCompatibleProvider : ILLMProvider
{
    public const string HttpClientName = "OpenAiCompatibleProvider";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptions<OpenAiCompatibleOptions> _options;
    private readonly IByokCredentialAccessor _credentials;
    private readonly ILogger<OpenAiCompatibleProvider> _logger;
    /// <summary>
    /// Null on the unbound instance; read-only once set by the private constructor.
    /// </summary>
    private readonly OpenAiCompatibleProviderConfig? _config;

    /// <summary>
    /// Builds the unbound instance by chaining to the private constructor with a null config.
    /// </summary>
    public OpenAiCompatibleProvider(
        IHttpClientFactory httpClientFactory,
        IOptions<OpenAiCompatibleOptions> options,
        IByokCredentialAccessor credentials,
        ILogger<OpenAiCompatibleProvider> logger)
        : this(httpClientFactory, options, credentials, logger, null)
    {
    }

    /// <summary>
    /// Used by the public constructor and by ForConnection, which is the only caller that passes a
    /// config.
    /// </summary>
    private OpenAiCompatibleProvider(
        IHttpClientFactory httpClientFactory,
        IOptions<OpenAiCompatibleOptions> options,
        IByokCredentialAccessor credentials,
        ILogger<OpenAiCompatibleProvider> logger,
        OpenAiCompatibleProviderConfig? config)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _credentials = credentials;
        _logger = logger;
        _config = config;
    }

    /// <summary>Throws <see cref="InvalidOperationException"/> for an id no configured provider has.</summary>
    public OpenAiCompatibleProvider ForProvider(string providerId)
    {
        // Ids match case-insensitively after trimming both sides, and the first match wins if
        // several share an id.
        var config = _options.Value.Providers.FirstOrDefault(provider =>
            string.Equals(provider.ProviderId?.Trim(), providerId?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"No OpenAI-compatible provider '{providerId}' is configured.");
        return ForConnection(config);
    }

    public OpenAiCompatibleProvider ForConnection(OpenAiCompatibleProviderConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // Returns a new instance; the one it is called on keeps its own config or lack of one.
        return new OpenAiCompatibleProvider(_httpClientFactory, _options, _credentials, _logger, config);
    }

    public Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
    {
        // Bound and Build run before the task is created, so an unbound instance throws at call
        // time rather than from the returned task.
        var config = Bound();
        return OpenAiChatWire.CompleteAsync(
            _httpClientFactory.CreateClient(HttpClientName),
            Build(config, request, stream: false),
            request,
            config.ProviderId,
            config.RequestTimeoutSeconds,
            cancellationToken);
    }

    public IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
    {
        // As on the buffered path, binding is checked and the request is built when this method is
        // called, not when the stream is first read.
        var config = Bound();
        return OpenAiChatWire.StreamAsync(
            _httpClientFactory.CreateClient(HttpClientName),
            Build(config, request, stream: true),
            config.ProviderId,
            config.RequestTimeoutSeconds,
            config.StreamFallbackTimeoutSeconds,
            cancellationToken);
    }

    /// <summary>The model ids GET {BaseUrl}/models lists.</summary>
    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancellationToken = default)
    {
        var config = Bound();
        // The listing request is built here rather than through OpenAiChatWire.Post, but with the
        // same bearer key and custom headers.
        using var message = new HttpRequestMessage(HttpMethod.Get, config.BaseUrl.Trim().TrimEnd('/') + "/models");
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ApiKey(config));
        foreach (var header in config.CustomHeaders)
        {
            message.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        using var timeout = ProviderWire.Timeout(config.RequestTimeoutSeconds, cancellationToken);
        using var response = await _httpClientFactory.CreateClient(HttpClientName).SendAsync(message, timeout.Token).ConfigureAwait(false);
        await ProviderWire.EnsureSuccessAsync(response, config.ProviderId, timeout.Token).ConfigureAwait(false);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false));
        // Only entries in a top-level data array count. Blank or missing ids are dropped, and a
        // body without that array gives an empty list.
        return document.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array
            ? data.EnumerateArray()
                .Select(model => ProviderWire.StringProperty(model, "id"))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id!)
                .ToArray()
            : Array.Empty<string>();
    }

    private OpenAiCompatibleProviderConfig Bound()
        => _config ?? throw new InvalidOperationException("No OpenAI-compatible provider is selected; bind one with ForProvider or ForConnection.");

    /// <summary>
    /// A bring-your-own key stored under the provider id wins over the configured key.
    /// </summary>
    private string ApiKey(OpenAiCompatibleProviderConfig config)
        => _credentials.Get(config.ProviderId) ?? config.ApiKey;

    private HttpRequestMessage Build(OpenAiCompatibleProviderConfig config, LlmExecutionRequest request, bool stream)
    {
        // A blank request model falls back to the config's default, and an alias with a non-blank
        // target replaces the trimmed name.
        var model = string.IsNullOrWhiteSpace(request.Model) ? config.DefaultModel : request.Model.Trim();
        if (config.ModelAliases.TryGetValue(model, out var alias) && !string.IsNullOrWhiteSpace(alias))
        {
            model = alias.Trim();
        }

        // Vision comes from config alone. OpenAiChatWire.Messages still uses content arrays only
        // for messages that have images, so text-only requests are unchanged.
        var body = OpenAiChatWire.Body(
            request,
            model,
            config.SupportsVision,
            request.MaxCompletionTokens ?? config.MaxCompletionTokens,
            request.Temperature ?? config.Temperature,
            config.TopP,
            stream);
        _logger.LogDebug(
            "OpenAI-compatible request. provider={ProviderId} model={Model} templateId={TemplateId} streaming={Streaming}",
            config.ProviderId,
            model,
            request.TemplateId,
            stream);
        // Custom headers from the config are sent on every chat request.
        return OpenAiChatWire.Post(config.BaseUrl, ApiKey(config), config.CustomHeaders, body);
    }
}
