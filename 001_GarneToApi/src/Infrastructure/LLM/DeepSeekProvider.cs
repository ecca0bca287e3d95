/*
 * Sends requests to DeepSeek over the OpenAI-style chat protocol. Build turns an
 * LlmExecutionRequest into a POST through OpenAiChatWire, and the wire helpers send it, read the
 * reply or stream, and dispose the message. Build runs before any task or enumerator is returned,
 * so a missing key throws straight from ExecuteAsync or ExecuteStreamAsync.
 */
using System.Net.Http;
using Microsoft.Extensions.Options;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// DeepSeek's chat API. Each execution profile (Fast, Reasoning, Structured, StreamingNarration)
/// gives its own defaults; the request's own model, tokens and temperature win over them. A
/// request with images goes to the vision model unless its model can see.
/// </summary>
public sealed class DeepSeekProvider(
    IHttpClientFactory httpClientFactory,
    IOptions<DeepSeekOptions> options,
    IByokCredentialAccessor credentials,
    ILogger<DeepSeekProvider> logger) : ILLMProvider
{
    public const string HttpClientName = "DeepSeekProvider";
    private const string ProviderName = "DeepSeek";

    public Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
    {
        var message = Build(request, stream: false);
        return OpenAiChatWire.CompleteAsync(
            httpClientFactory.CreateClient(HttpClientName),
            message,
            request,
            ProviderName,
            options.Value.RequestTimeoutSeconds,
            cancellationToken);
    }

    public IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
    {
        var message = Build(request, stream: true);
        return OpenAiChatWire.StreamAsync(
            httpClientFactory.CreateClient(HttpClientName),
            message,
            ProviderName,
            options.Value.RequestTimeoutSeconds,
            options.Value.StreamFallbackTimeoutSeconds,
            cancellationToken);
    }

    private HttpRequestMessage Build(LlmExecutionRequest request, bool stream)
    {
        var settings = options.Value;
        // A bring-your-own key under "deepseek" wins over the configured key. Without either, the
        // failure is built with status 401 through ProviderFailureClassification, and no HTTP call
        // is made.
        var apiKey = credentials.Get("deepseek") ?? settings.ApiKey;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw ProviderFailureClassification.Failure(401, "DeepSeek API key is not configured (status 401).", ProviderName);
        }

        // A request without a profile uses Fast, and any profile not listed here also falls to
        // Fast.
        var profile = (request.Profile ?? LlmExecutionProfile.Fast) switch
        {
            LlmExecutionProfile.Reasoning => settings.Reasoning,
            LlmExecutionProfile.Structured => settings.Structured,
            LlmExecutionProfile.StreamingNarration => settings.StreamingNarration,
            _ => settings.Fast
        };
        // Picks the first non-blank of request, profile and default model, trimmed. For example,
        // Model = " " with an empty profile model picks DefaultModel. The ! assumes at least one
        // of them is set.
        var model = FirstNonBlank(request.Model, profile.Model, settings.DefaultModel)!;
        var hasImages = request.Messages.Any(message => message.HasImages);
        // Images switch to VisionModel only if the chosen model cannot see and a vision model is
        // configured. Otherwise the model stays, the vision flag below stays false, and image
        // messages go as their text form.
        if (hasImages && !settings.IsVisionCapable(model) && !string.IsNullOrWhiteSpace(settings.VisionModel))
        {
            model = settings.VisionModel.Trim();
        }

        var body = OpenAiChatWire.Body(
            request,
            model,
            hasImages && settings.IsVisionCapable(model),
            request.MaxCompletionTokens ?? profile.MaxCompletionTokens,
            request.Temperature ?? profile.Temperature,
            profile.TopP,
            stream);
        // The thinking object is added only when the request sets a level and the configured
        // parameter resolves it to a non-null value.
        if (request.ThinkingLevel is { } level && settings.ThinkingParameter.ResolveThinkingObject(level) is { } thinking)
        {
            body["thinking"] = thinking;
        }

        logger.LogDebug(
            "DeepSeek request. model={Model} profile={Profile} templateId={TemplateId} streaming={Streaming} messages={MessageCount}",
            model,
            request.Profile,
            request.TemplateId,
            stream,
            request.Messages.Count);
        // DeepSeek gets no extra headers, hence null.
        return OpenAiChatWire.Post(settings.BaseUrl, apiKey, null, body);
    }

    /// <summary>
    /// Returns null when every value is blank.
    /// </summary>
    private static string? FirstNonBlank(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
}
