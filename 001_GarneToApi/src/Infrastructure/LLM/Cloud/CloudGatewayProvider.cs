using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM.Models;
using GarneTo.Contracts.Cloud;

namespace GarneTo.Api.Infrastructure.LLM.Cloud;

/// <summary>
/// The hosted model gateway: POST {BaseUrl}/api/model-gateway/v1/generate (or /stream, answered
/// with server-sent <see cref="ModelStreamChunk"/>s) under the signed-in account's token. The
/// gateway picks provider and model for the capability. Out of credits throws
/// <see cref="ManagedCreditsExhaustedException"/>; a refused token is AccountRequired; a gateway
/// that cannot serve is ManagedServiceUnavailable.
/// </summary>
public sealed class CloudGatewayProvider(
    IHttpClientFactory httpClientFactory,
    IOptionsMonitor<CloudGatewayOptions> options,
    ICloudAccessTokenContext taskToken,
    IWorkerCloudAccessTokenStore tokens,
    ILogger<CloudGatewayProvider> logger) : ILLMProvider
{
    /// <summary>
    /// The named client used for every gateway call.
    /// </summary>
    public const string HttpClientName = "CloudGatewayProvider";
    private const string ServiceUnavailable =
        "The GarneTo model service is temporarily unavailable. You were not charged; please try again shortly.";

    public async Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
    {
        // One timeout covers both sending the request and reading the reply body.
        using var timeout = ProviderWire.Timeout(options.CurrentValue.RequestTimeoutSeconds, cancellationToken);
        using var response = await SendAsync(request, stream: false, timeout.Token).ConfigureAwait(false);
        var reply = await response.Content.ReadFromJsonAsync<ModelGenerateResponse>(ProviderWire.JsonOptions, timeout.Token).ConfigureAwait(false)
            ?? throw Unavailable("The model service returned an empty reply.");
        // Input counts uncached plus cached tokens: 1,200 uncached and 800 cached report 2,000
        // input, 800 of them cached.
        return ProviderWire.Response(
            request,
            reply.Content,
            reply.FinishReason,
            (int)(reply.Usage.UncachedInputTokens + reply.Usage.CachedInputTokens),
            (int)reply.Usage.OutputTokens,
            (int)reply.Usage.CachedInputTokens,
            reply.SelectedModel,
            0);
    }

    public async IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(
        LlmExecutionRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The same timeout token spans the whole enumeration, so a long stream is cut off when it
        // expires.
        using var timeout = ProviderWire.Timeout(options.CurrentValue.RequestTimeoutSeconds, cancellationToken);
        using var response = await SendAsync(request, stream: true, timeout.Token).ConfigureAwait(false);
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        await foreach (var data in ProviderWire.ReadEventsAsync(stream, 0, timeout.Token).ConfigureAwait(false))
        {
            var chunk = JsonSerializer.Deserialize<ModelStreamChunk>(data, ProviderWire.JsonOptions);
            // Events that deserialize to null are skipped.
            if (chunk is null)
            {
                continue;
            }

            // Non-final events carry only text deltas. Usage arrives only on the final one.
            if (!chunk.IsFinal)
            {
                yield return new LlmStreamChunk(chunk.Delta, chunk.ReasoningDelta);
                continue;
            }

            // Missing usage counts as zero. The total is input plus output, e.g. 2,000 + 350 =
            // 2,350.
            var input = (int)((chunk.Usage?.UncachedInputTokens ?? 0) + (chunk.Usage?.CachedInputTokens ?? 0));
            var output = (int)(chunk.Usage?.OutputTokens ?? 0);
            yield return new LlmStreamChunk(
                chunk.Delta,
                chunk.ReasoningDelta,
                true,
                input + output,
                input,
                output,
                chunk.FinishReason,
                (int)(chunk.Usage?.CachedInputTokens ?? 0),
                chunk.SelectedModel);
            // Reading stops at the final event. A stream ending without one yields no usage chunk.
            yield break;
        }
    }

    private async Task<HttpResponseMessage> SendAsync(LlmExecutionRequest request, bool stream, CancellationToken cancellationToken)
    {
        var settings = options.CurrentValue;
        // A missing BaseUrl is classified as service unavailable, like a gateway outage.
        if (string.IsNullOrWhiteSpace(settings.BaseUrl))
        {
            throw Unavailable("CloudGateway BaseUrl is not configured.");
        }

        // A blank capability falls back to the default. Both ids are new on every call.
        var body = new ModelGenerateRequest(
            string.IsNullOrWhiteSpace(request.Capability) ? ModelCapabilities.Default : request.Capability.Trim(),
            request.Messages.Select(Message).ToArray(),
            $"local-{Guid.NewGuid():n}",
            Guid.NewGuid().ToString("n"),
            request.MaxCompletionTokens,
            RequiresVision: request.Messages.Any(message => message.HasImages),
            Stream: stream,
            Reasoning: request.ThinkingLevel?.ToString().ToLowerInvariant(),
            JsonResponse: ProviderWire.WantsJson(request));
        using var message = new HttpRequestMessage(
            HttpMethod.Post,
            settings.BaseUrl.Trim().TrimEnd('/') + (stream ? CloudApiRoutes.ModelStream : CloudApiRoutes.ModelGenerate))
        {
            Content = JsonContent.Create(body, options: ProviderWire.JsonOptions)
        };
        // The task-scoped token wins over the stored one. With neither, no Authorization header is
        // sent, and a 401 maps to AccountRequired below.
        var token = taskToken.CurrentAccessToken ?? tokens.GetValidToken();
        if (!string.IsNullOrWhiteSpace(token))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        logger.LogDebug(
            "Cloud gateway request. capability={Capability} templateId={TemplateId} streaming={Streaming}",
            body.Capability,
            request.TemplateId,
            stream);
        HttpResponseMessage response;
        try
        {
            // Streaming returns once headers arrive so the body can be read incrementally;
            // otherwise the body is buffered first.
            response = await httpClientFactory.CreateClient(HttpClientName)
                .SendAsync(message, stream ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            // Only transport errors are mapped here; cancellation and timeouts propagate
            // unchanged.
            throw Unavailable(ServiceUnavailable, exception);
        }

        if (response.IsSuccessStatusCode)
        {
            // A successful response passes to the caller, who disposes it.
            return response;
        }

        using (response)
        {
            var error = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            switch (response.StatusCode)
            {
                case HttpStatusCode.PaymentRequired:
                    // Status 402 means the account is out of credits.
                    throw new ManagedCreditsExhaustedException("you are out of credits, add credits to continue");
                case HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden:
                    var refused = new InvalidOperationException("Sign in to GarneTo to use the model service (status " + (int)response.StatusCode + ").");
                    refused.Data["FailureType"] = ProviderFailureClassification.AccountRequired;
                    throw refused;
                // Every 5xx gets the same user message; only the status is logged.
                case >= HttpStatusCode.InternalServerError:
                    logger.LogWarning("Cloud gateway failed with status {Status}.", (int)response.StatusCode);
                    throw Unavailable(ServiceUnavailable);
                default:
                    // The body echoed in the message is cut to 500 characters.
                    throw ProviderFailureClassification.Failure(
                        (int)response.StatusCode,
                        $"The model service refused the request with status {(int)response.StatusCode}: {(error.Length > 500 ? error[..500] : error)}");
            }
        }
    }

    /// <summary>
    /// With images, text parts are joined with no separator and images go as separate parts. A
    /// missing MIME type defaults to image/png.
    /// </summary>
    private static ModelMessage Message(PromptMessage message)
        => new(
            message.Role,
            message.HasImages
                ? string.Concat(message.Parts!.Where(part => part.Type == PromptContentPartType.Text).Select(part => part.Text))
                : ProviderWire.Text(message),
            message.HasImages
                ? message.Parts!.Where(part => part.Type == PromptContentPartType.Image)
                    .Select(part => new ModelImagePart(part.ImageMimeType ?? "image/png", part.ImageBase64 ?? string.Empty))
                    .ToArray()
                : null);

    /// <summary>
    /// FailureType and ErrorCode in Data mark this failure as a managed-service outage.
    /// </summary>
    private static InvalidOperationException Unavailable(string message, Exception? inner = null)
    {
        var exception = new InvalidOperationException(message, inner);
        exception.Data["FailureType"] = ProviderFailureClassification.ManagedServiceUnavailable;
        exception.Data["ErrorCode"] = ProviderFailureClassification.ManagedServiceUnavailableCode;
        return exception;
    }
}
