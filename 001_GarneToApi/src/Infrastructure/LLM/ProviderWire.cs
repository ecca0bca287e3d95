using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// What the HTTP adapters share: message text, the normalized reply, error statuses and the
/// server-sent-event reader.
/// </summary>
internal static class ProviderWire
{
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string Text(PromptMessage message) => message.ContentAsWireText(JsonOptions);

    public static bool WantsJson(LlmExecutionRequest request) => request.ResponseFormat != LlmResponseFormat.PlainText;

    /// <summary>
    /// A JSON request's payload is the reply's outermost object; a plain-text request's payload is
    /// an empty object and the text stands in TextContent. A reply with no answer, or a JSON
    /// request whose object never closed, is unsuccessful with the failure type the retry policy
    /// reads.
    /// </summary>
    public static LlmProviderResponse Response(
        LlmExecutionRequest request,
        string? content,
        string? finishReason,
        int promptTokens,
        int completionTokens,
        int cachedPromptTokens,
        string? model,
        int reasoningLength)
    {
        var truncated = string.Equals(finishReason, "length", StringComparison.OrdinalIgnoreCase);
        var payload = JsonDocument.Parse("{}").RootElement.Clone();
        string? failure = null;
        (string? Narration, string? Rationale) narration = (null, null);
        if (string.IsNullOrWhiteSpace(content))
        {
            failure = reasoningLength > 0
                ? (truncated ? "CompletionTokenStarvation" : "LlmReasoningOnlyResponse")
                : (truncated ? "LlmOutputTruncated" : "EmptyResponse");
        }
        else if (WantsJson(request))
        {
            if (JsonResponseExtractor.TryExtractCompleteJsonObject(content, out var json, out _))
            {
                using var document = JsonDocument.Parse(json);
                payload = document.RootElement.Clone();
                narration = (StringProperty(payload, "current_understanding"), StringProperty(payload, "action_rationale"));
            }
            else
            {
                failure = truncated ? "LlmOutputTruncated" : "InvalidJsonResponse";
            }
        }

        return new LlmProviderResponse(
            payload,
            content,
            promptTokens + completionTokens,
            promptTokens,
            completionTokens,
            "complete",
            finishReason,
            failure is null,
            failure,
            reasoningLength > 0,
            reasoningLength,
            narration.Narration,
            narration.Rationale,
            cachedPromptTokens,
            model);
    }

    /// <summary>
    /// A failed status becomes an exception whose message names the status ("status 401"), tagged
    /// with its failure type and the provider.
    /// </summary>
    public static async Task EnsureSuccessAsync(HttpResponseMessage response, string provider, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var status = (int)response.StatusCode;
        throw ProviderFailureClassification.Failure(
            status,
            $"{provider} request failed with status {status}: {(body.Length > 500 ? body[..500] : body)}",
            provider);
    }

    /// <summary>
    /// Yields the data of each server-sent event until "[DONE]" or the end of the stream. A gap
    /// between lines longer than <paramref name="stallSeconds"/> (0: no limit) fails as a timeout.
    /// </summary>
    public static async IAsyncEnumerable<string> ReadEventsAsync(
        Stream stream,
        int stallSeconds,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8);
        while (true)
        {
            string? line;
            using (var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                if (stallSeconds > 0)
                {
                    stall.CancelAfter(TimeSpan.FromSeconds(stallSeconds));
                }

                try
                {
                    line = await reader.ReadLineAsync(stall.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException($"The model stream sent nothing for {stallSeconds} seconds.");
                }
            }

            if (line is null)
            {
                yield break;
            }

            if (!line.StartsWith("data:", StringComparison.Ordinal))
            {
                continue;
            }

            var data = line[5..].Trim();
            if (data == "[DONE]")
            {
                yield break;
            }

            if (data.Length > 0)
            {
                yield return data;
            }
        }
    }

    /// <summary>The request's own timeout on top of the caller's token.</summary>
    public static CancellationTokenSource Timeout(int seconds, CancellationToken cancellationToken)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (seconds > 0)
        {
            source.CancelAfter(TimeSpan.FromSeconds(seconds));
        }

        return source;
    }

    public static string? StringProperty(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    public static int IntProperty(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var number)
            ? number
            : 0;
}
