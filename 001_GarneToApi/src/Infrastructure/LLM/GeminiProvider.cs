/*
 * Speaks Gemini's own REST format rather than the OpenAI-style one. Build maps the request into
 * contents, generationConfig and an optional systemInstruction, and both execute paths send it
 * under the same linked timeout. Read parses each JSON body or SSE event into a GeminiPart. The
 * buffered path turns one GeminiPart into an LlmProviderResponse; the streaming path yields text
 * and reasoning as they arrive and ends with one summary chunk holding usage, finish reason and
 * model.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Gemini's generateContent API: POST {BaseUrl}/v1beta/models/{model}:generateContent (or
/// :streamGenerateContent?alt=sse) with the key in x-goog-api-key. System messages become the
/// system instruction, assistant turns the "model" role; thought parts are counted as reasoning,
/// not answer text.
/// </summary>
public sealed class GeminiProvider(
    IHttpClientFactory httpClientFactory,
    IOptions<GeminiOptions> options,
    IByokCredentialAccessor credentials,
    ILogger<GeminiProvider> logger) : ILLMProvider
{
    public const string HttpClientName = "GeminiProvider";
    private const string ProviderName = "Gemini";

    public async Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
    {
        // The timeout source is linked to the caller's token and spans the send, the status check
        // and the body read.
        using var timeout = ProviderWire.Timeout(options.Value.RequestTimeoutSeconds, cancellationToken);
        using var message = Build(request, stream: false);
        using var response = await httpClientFactory.CreateClient(HttpClientName).SendAsync(message, timeout.Token).ConfigureAwait(false);
        await ProviderWire.EnsureSuccessAsync(response, ProviderName, timeout.Token).ConfigureAwait(false);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false));
        var part = Read(document.RootElement);
        // An answer made only of thought parts, or with no candidates, yields null text rather
        // than an empty string.
        return ProviderWire.Response(
            request,
            part.Text.Length == 0 ? null : part.Text,
            part.FinishReason,
            part.PromptTokens,
            part.CompletionTokens,
            part.CachedTokens,
            part.Model,
            part.ReasoningLength);
    }

    public async IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(
        LlmExecutionRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var timeout = ProviderWire.Timeout(options.Value.RequestTimeoutSeconds, cancellationToken);
        using var message = Build(request, stream: true);
        // ResponseHeadersRead lets events be read while the body is still arriving; without it the
        // whole stream would be buffered first.
        using var response = await httpClientFactory.CreateClient(HttpClientName)
            .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
        await ProviderWire.EnsureSuccessAsync(response, ProviderName, timeout.Token).ConfigureAwait(false);
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
        // Seed for the summary chunk, so a stream with no events still ends with zero counts and a
        // null finish reason and model.
        var last = new GeminiPart(string.Empty, string.Empty, null, 0, 0, 0, null);
        // Passes 0 as the stall argument, where the OpenAI-style path passes
        // StreamFallbackTimeoutSeconds.
        await foreach (var data in ProviderWire.ReadEventsAsync(stream, 0, timeout.Token).ConfigureAwait(false))
        {
            using var document = JsonDocument.Parse(data);
            var part = Read(document.RootElement);
            // Token counts come from the latest event even if it lacks usageMetadata, while finish
            // reason and model carry over when a later event omits them. For example, events with
            // (null, "m") then ("stop", null) leave ("stop", "m").
            last = part with { FinishReason = part.FinishReason ?? last.FinishReason, Model = part.Model ?? last.Model };
            // Events carrying only metadata produce no chunk, and reasoning is null rather than
            // empty when absent.
            if (part.Text.Length > 0 || part.Reasoning.Length > 0)
            {
                yield return new LlmStreamChunk(part.Text, part.Reasoning.Length > 0 ? part.Reasoning : null);
            }
        }

        // The final chunk is marked done. Its total is prompt plus completion, where completion
        // already includes thought tokens.
        yield return new LlmStreamChunk(
            string.Empty,
            null,
            true,
            last.PromptTokens + last.CompletionTokens,
            last.PromptTokens,
            last.CompletionTokens,
            last.FinishReason,
            last.CachedTokens,
            last.Model);
    }

    private HttpRequestMessage Build(LlmExecutionRequest request, bool stream)
    {
        var settings = options.Value;
        // A bring-your-own key under "gemini" wins over the configured one; without either, a
        // 401-coded failure is thrown before sending.
        var apiKey = credentials.Get("gemini") ?? settings.ApiKey;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw ProviderFailureClassification.Failure(401, "Gemini API key is not configured (status 401).", ProviderName);
        }

        // A blank model means DefaultModel. An alias with a non-blank target then replaces the
        // trimmed name, so a request model " x " looks up "x".
        var model = string.IsNullOrWhiteSpace(request.Model) ? settings.DefaultModel : request.Model.Trim();
        if (settings.ModelAliases.TryGetValue(model, out var alias) && !string.IsNullOrWhiteSpace(alias))
        {
            model = alias.Trim();
        }

        // Request temperature and token cap override the settings, while topP always comes from
        // settings.
        var generation = new Dictionary<string, object?>
        {
            ["temperature"] = request.Temperature ?? settings.Temperature,
            ["topP"] = settings.TopP,
            ["maxOutputTokens"] = request.MaxCompletionTokens ?? settings.MaxOutputTokens
        };
        if (ProviderWire.WantsJson(request))
        {
            generation["responseMimeType"] = "application/json";
        }

        // Any set level adds a thinkingConfig, with the budget number taken from settings.
        if (request.ThinkingLevel is { } level)
        {
            generation["thinkingConfig"] = new { thinkingBudget = settings.ResolveThinkingBudget(level) };
        }

        // All system messages are joined with blank lines into one instruction. With none, the
        // join is empty and systemInstruction is omitted below.
        var system = string.Join(
            "\n\n",
            request.Messages.Where(IsSystem).Select(ProviderWire.Text));
        // System messages are left out of contents because they travel as systemInstruction.
        var body = new Dictionary<string, object?>
        {
            ["contents"] = request.Messages.Where(message => !IsSystem(message)).Select(Content).ToArray(),
            ["generationConfig"] = generation
        };
        if (system.Length > 0)
        {
            body["systemInstruction"] = new { parts = new[] { new { text = system } } };
        }

        var action = stream ? ":streamGenerateContent?alt=sse" : ":generateContent";
        // The model is URL-escaped into the path, and trailing slashes are trimmed from BaseUrl,
        // so a BaseUrl with or without a trailing slash gives a single separator.
        var message = new HttpRequestMessage(
            HttpMethod.Post,
            $"{settings.BaseUrl.Trim().TrimEnd('/')}/v1beta/models/{Uri.EscapeDataString(model)}{action}")
        {
            Content = new StringContent(JsonSerializer.Serialize(body, ProviderWire.JsonOptions), Encoding.UTF8, "application/json")
        };
        // The key goes in a header rather than the query string.
        message.Headers.TryAddWithoutValidation("x-goog-api-key", apiKey);
        logger.LogDebug(
            "Gemini request. model={Model} templateId={TemplateId} streaming={Streaming} messages={MessageCount}",
            model,
            request.TemplateId,
            stream,
            request.Messages.Count);
        return message;
    }

    private static bool IsSystem(PromptMessage message)
        => string.Equals(message.Role, "system", StringComparison.OrdinalIgnoreCase);

    private static object Content(PromptMessage message)
    {
        // Only "assistant" becomes "model"; every other non-system role, whatever its name, is
        // sent as "user".
        var role = string.Equals(message.Role, "assistant", StringComparison.OrdinalIgnoreCase) ? "model" : "user";
        // Image parts become inlineData with base64 data, and a text part with null text is sent
        // as empty text. Messages without images send their flattened text as one part.
        var parts = message.HasImages
            ? message.Parts!.Select(part => part.Type == PromptContentPartType.Image
                ? (object)new { inlineData = new { mimeType = part.ImageMimeType, data = part.ImageBase64 } }
                : new { text = part.Text ?? string.Empty }).ToArray()
            : new object[] { new { text = ProviderWire.Text(message) } };
        return new { role, parts };
    }

    private sealed record GeminiPart(
        string Text,
        string Reasoning,
        string? FinishReason,
        int PromptTokens,
        int CompletionTokens,
        int CachedTokens,
        string? Model)
    {
        /// <summary>
        /// Buffered responses pass on only the length of the reasoning, not its text.
        /// </summary>
        public int ReasoningLength => Reasoning.Length;
    }

    /// <summary>
    /// Gemini's finish reasons are mapped to the OpenAI words the callers test ("stop", "length").
    /// </summary>
    private static GeminiPart Read(JsonElement root)
    {
        var text = new StringBuilder();
        var reasoning = new StringBuilder();
        string? finish = null;
        // Only the first candidate is read. With none, text and reasoning stay empty and finish
        // stays null.
        if (root.TryGetProperty("candidates", out var candidates) && candidates.ValueKind == JsonValueKind.Array && candidates.GetArrayLength() > 0)
        {
            var candidate = candidates[0];
            // Unmapped reasons are just lower-cased, so "SAFETY" becomes "safety".
            finish = ProviderWire.StringProperty(candidate, "finishReason") switch
            {
                null => null,
                "STOP" => "stop",
                "MAX_TOKENS" => "length",
                var other => other.ToLowerInvariant()
            };
            if (candidate.TryGetProperty("content", out var content)
                && content.TryGetProperty("parts", out var parts)
                && parts.ValueKind == JsonValueKind.Array)
            {
                foreach (var part in parts.EnumerateArray())
                {
                    // Parts flagged thought: true go to reasoning. A part without text appends
                    // nothing, since StringBuilder ignores a null string.
                    var thought = part.TryGetProperty("thought", out var flag) && flag.ValueKind == JsonValueKind.True;
                    (thought ? reasoning : text).Append(ProviderWire.StringProperty(part, "text"));
                }
            }
        }

        // A missing usageMetadata leaves a default, undefined JsonElement, which is handed to the
        // IntProperty lookups as is.
        var usage = root.TryGetProperty("usageMetadata", out var usageElement) ? usageElement : default;
        // Completion tokens add thoughtsTokenCount to candidatesTokenCount, so thinking counts as
        // completion; for example, 120 + 300 gives 420.
        return new GeminiPart(
            text.ToString(),
            reasoning.ToString(),
            finish,
            ProviderWire.IntProperty(usage, "promptTokenCount"),
            ProviderWire.IntProperty(usage, "candidatesTokenCount") + ProviderWire.IntProperty(usage, "thoughtsTokenCount"),
            ProviderWire.IntProperty(usage, "cachedContentTokenCount"),
            ProviderWire.StringProperty(root, "modelVersion"));
    }
}
