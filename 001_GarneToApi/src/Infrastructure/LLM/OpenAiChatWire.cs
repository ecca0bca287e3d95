/*
 * Holds the shared OpenAI-style chat plumbing. Messages and Body build the JSON payload, Post
 * wraps it in an authorized request, and CompleteAsync or StreamAsync send that request and parse
 * the reply. The send helpers take ownership of the message and dispose it. Both parse paths read
 * the first choice only and report usage, finish reason, model and cached tokens, with
 * CachedTokens handling the two fields servers use for cache hits.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// The OpenAI-style chat protocol (POST {BaseUrl}/chat/completions) that the DeepSeek and the
/// OpenAI-compatible adapters speak.
/// </summary>
internal static class OpenAiChatWire
{
    /// <summary>
    /// Messages with image parts become content arrays (text plus data-URL images) when the model
    /// can see; otherwise each message is its text.
    /// </summary>
    public static object[] Messages(IReadOnlyList<PromptMessage> messages, bool vision)
        => messages.Select(message => vision && message.HasImages
            ? new
            {
                role = message.Role,
                content = (object)message.Parts!.Select(part => part.Type == PromptContentPartType.Image
                    ? (object)new { type = "image_url", image_url = new { url = $"data:{part.ImageMimeType};base64,{part.ImageBase64}" } }
                    : new { type = "text", text = part.Text ?? string.Empty }).ToArray()
            }
            : new { role = message.Role, content = (object)ProviderWire.Text(message) })
            .ToArray<object>();

    public static Dictionary<string, object?> Body(
        LlmExecutionRequest request,
        string model,
        bool vision,
        int maxTokens,
        double temperature,
        double topP,
        bool stream)
    {
        // Token cap, temperature and top_p are always sent, as already resolved by the caller.
        var body = new Dictionary<string, object?>
        {
            ["model"] = model,
            ["messages"] = Messages(request.Messages, vision),
            ["max_tokens"] = maxTokens,
            ["temperature"] = temperature,
            ["top_p"] = topP,
            ["stream"] = stream
        };
        if (ProviderWire.WantsJson(request))
        {
            // JSON mode is requested only when ProviderWire.WantsJson says so for this request.
            body["response_format"] = new { type = "json_object" };
        }

        if (stream)
        {
            // include_usage asks the server for a final usage event, which StreamAsync reads even
            // though that event has no choices.
            body["stream_options"] = new { include_usage = true };
        }

        return body;
    }

    public static HttpRequestMessage Post(string baseUrl, string apiKey, IReadOnlyDictionary<string, string>? headers, object body)
    {
        // Trailing slashes are trimmed so the path joins with one slash.
        var message = new HttpRequestMessage(HttpMethod.Post, baseUrl.Trim().TrimEnd('/') + "/chat/completions")
        {
            Content = new StringContent(JsonSerializer.Serialize(body, ProviderWire.JsonOptions), Encoding.UTF8, "application/json")
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        // A null header map adds nothing; custom headers are added without validation.
        foreach (var header in headers ?? new Dictionary<string, string>())
        {
            message.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        return message;
    }

    public static async Task<LlmProviderResponse> CompleteAsync(
        HttpClient client,
        HttpRequestMessage message,
        LlmExecutionRequest request,
        string provider,
        int timeoutSeconds,
        CancellationToken cancellationToken)
    {
        // Takes ownership of the message so it is disposed along with the response.
        using var sent = message;
        using var timeout = ProviderWire.Timeout(timeoutSeconds, cancellationToken);
        using var response = await client.SendAsync(message, timeout.Token).ConfigureAwait(false);
        await ProviderWire.EnsureSuccessAsync(response, provider, timeout.Token).ConfigureAwait(false);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false));
        var root = document.RootElement;
        // A missing or empty choices array leaves a default element, and reply is then default
        // too, so the lookups below run against default elements.
        var choice = root.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0
            ? choices[0]
            : default;
        var reply = choice.ValueKind == JsonValueKind.Object && choice.TryGetProperty("message", out var replyMessage) ? replyMessage : default;
        var usage = root.TryGetProperty("usage", out var usageElement) ? usageElement : default;
        // Only the length of reasoning_content is kept, and it is 0 when that field is absent.
        return ProviderWire.Response(
            request,
            ProviderWire.StringProperty(reply, "content"),
            ProviderWire.StringProperty(choice, "finish_reason"),
            ProviderWire.IntProperty(usage, "prompt_tokens"),
            ProviderWire.IntProperty(usage, "completion_tokens"),
            CachedTokens(usage),
            ProviderWire.StringProperty(root, "model"),
            ProviderWire.StringProperty(reply, "reasoning_content")?.Length ?? 0);
    }

    public static async IAsyncEnumerable<LlmStreamChunk> StreamAsync(
        HttpClient client,
        HttpRequestMessage message,
        string provider,
        int timeoutSeconds,
        int stallSeconds,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The message and timeout are created and disposed inside the iterator, so their lifetime
        // follows the enumeration.
        using var sent = message;
        using var timeout = ProviderWire.Timeout(timeoutSeconds, cancellationToken);
        using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        await ProviderWire.EnsureSuccessAsync(response, provider, timeout.Token).ConfigureAwait(false);
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        string? finishReason = null;
        string? model = null;
        // Running totals for the closing chunk; they stay 0 if the server sends no usage.
        int prompt = 0, completion = 0, cached = 0;
        // stallSeconds is passed to the event reader alongside the overall timeout token.
        await foreach (var data in ProviderWire.ReadEventsAsync(stream, stallSeconds, timeout.Token).ConfigureAwait(false))
        {
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            // The first event that names a model fixes it.
            model ??= ProviderWire.StringProperty(root, "model");
            // Usage is read before the choices check because the include_usage event comes without
            // choices. Each usage object overwrites the previous counts.
            if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
            {
                prompt = ProviderWire.IntProperty(usage, "prompt_tokens");
                completion = ProviderWire.IntProperty(usage, "completion_tokens");
                cached = CachedTokens(usage);
            }

            if (!root.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
            {
                continue;
            }

            var choice = choices[0];
            // Keeps the last non-null finish reason, so a later event without one does not erase
            // it.
            finishReason = ProviderWire.StringProperty(choice, "finish_reason") ?? finishReason;
            var delta = choice.TryGetProperty("delta", out var deltaElement) ? deltaElement : default;
            var text = ProviderWire.StringProperty(delta, "content");
            var reasoning = ProviderWire.StringProperty(delta, "reasoning_content");
            // Role-only or empty deltas yield nothing, and a chunk may carry reasoning with empty
            // text.
            if (!string.IsNullOrEmpty(text) || !string.IsNullOrEmpty(reasoning))
            {
                yield return new LlmStreamChunk(text ?? string.Empty, reasoning);
            }
        }

        // Closing chunk flagged done, with total = prompt + completion; for example, 100 + 40
        // gives 140.
        yield return new LlmStreamChunk(string.Empty, null, true, prompt + completion, prompt, completion, finishReason, cached, model);
    }

    /// <summary>DeepSeek reports cache hits as prompt_cache_hit_tokens, OpenAI under prompt_tokens_details.</summary>
    private static int CachedTokens(JsonElement usage)
    {
        var hits = ProviderWire.IntProperty(usage, "prompt_cache_hit_tokens");
        // Hits above 0 win. Otherwise prompt_tokens_details.cached_tokens is used when present, so
        // a prompt_cache_hit_tokens of 0 with cached_tokens 12 gives 12. Usage with neither falls
        // back to the hits lookup.
        return hits > 0 || usage.ValueKind != JsonValueKind.Object || !usage.TryGetProperty("prompt_tokens_details", out var details)
            ? hits
            : ProviderWire.IntProperty(details, "cached_tokens");
    }
}
