/*
 * Keeps LLM provider responses in process memory, keyed by a SHA-256 hex digest of the provider id
 * and every request field and message that shapes the output. Store adds only successful responses
 * whose finish reason is not "length", and TryGet looks up the same key. Both skip caching when it
 * is disabled, when the request has no messages, or for retries unless CacheRetries is set. Keys
 * are also queued in insertion order, and when the dictionary passes MaxEntries the oldest queued
 * keys are removed first.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

public sealed class MemoryLlmResponseCache : ILlmResponseCache
{
    private readonly LlmResponseCacheOptions _options;
    private readonly ConcurrentDictionary<string, CachedProviderResponse> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Records keys in Store order so TrimToLimit can evict the earliest first.
    /// </summary>
    private readonly ConcurrentQueue<string> _entryOrder = new();

    public MemoryLlmResponseCache(IOptions<LlmResponseCacheOptions>? options = null)
    {
        _options = options?.Value ?? new LlmResponseCacheOptions();
    }

    public bool TryGet(string providerId, LlmExecutionRequest request, out LlmProviderResponse response)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        ArgumentNullException.ThrowIfNull(request);

        // Callers get the Empty response whenever the method returns false.
        response = LlmProviderResponse.Empty;
        if (!CanCache(request))
        {
            return false;
        }

        var key = BuildKey(providerId, request);
        if (!_entries.TryGetValue(key, out var cached))
        {
            return false;
        }

        response = cached.ToResponse();
        return true;
    }

    public void Store(string providerId, LlmExecutionRequest request, LlmProviderResponse response)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        ArgumentNullException.ThrowIfNull(request);

        // A "length" finish reason marks output cut off at the token limit, so such responses are
        // not reused.
        if (!CanCache(request) || !response.Success || string.Equals(response.FinishReason, "length", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var key = BuildKey(providerId, request);
        _entries[key] = CachedProviderResponse.FromResponse(response);
        _entryOrder.Enqueue(key);
        TrimToLimit();
    }

    private bool CanCache(LlmExecutionRequest request)
        => _options.Enabled && (_options.CacheRetries || !request.IsRetry) && request.Messages.Count > 0;

    private void TrimToLimit()
    {
        // A MaxEntries of zero or less is treated as 1. For example, with a limit of 2, a third
        // store makes the count 3, and the oldest key is dequeued and removed, leaving 2.
        var maxEntries = Math.Max(1, _options.MaxEntries);
        while (_entries.Count > maxEntries && _entryOrder.TryDequeue(out var oldestKey))
        {
            _entries.TryRemove(oldestKey, out _);
        }
    }

    /// <summary>
    /// Joins the request fields with '|' and each message with '||', then hashes the whole string,
    /// so any change in a field, message order, role or part gives a different key. Temperature
    /// uses the invariant culture, and a null model or token limit adds an empty field.
    /// </summary>
    internal static string BuildKey(string providerId, LlmExecutionRequest request)
    {
        var builder = new StringBuilder(2048)
            .Append(providerId)
            .Append('|')
            .Append(request.TaskType)
            .Append('|')
            .Append(request.PromptType)
            .Append('|')
            .Append(request.TemplateId)
            .Append('|')
            .Append(request.Model ?? string.Empty)
            .Append('|')
            .Append(request.Profile)
            .Append('|')
            .Append(request.IsRetry)
            .Append('|')
            .Append(request.ResponseFormat)
            .Append('|')
            .Append(request.MaxCompletionTokens?.ToString() ?? string.Empty)
            .Append('|')
            .Append(request.Temperature?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
        // Message content and text parts are JSON-serialized, which quotes and escapes them so
        // their edges stay distinct from the separators.
        foreach (var message in request.Messages)
        {
            builder.Append("||")
                .Append(message.Role)
                .Append('|')
                .Append(JsonSerializer.Serialize(message.Content));
            if (message.Parts is { Count: > 0 })
            {
                foreach (var part in message.Parts)
                {
                    builder.Append("|p:").Append(part.Type).Append(':');
                    // Images contribute their MIME type and a SHA-256 hex of the base64 data
                    // instead of the data itself, which keeps the key string short.
                    if (part.Type == PromptContentPartType.Image)
                    {
                        builder.Append(part.ImageMimeType ?? string.Empty).Append(':').Append(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(part.ImageBase64 ?? string.Empty))));
                    }
                    else
                    {
                        builder.Append(JsonSerializer.Serialize(part.Text ?? string.Empty));
                    }
                }
            }
        }

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()));
        return Convert.ToHexString(bytes);
    }

    internal sealed record CachedProviderResponse(
        string PayloadJson,
        string TextContent,
        int TotalTokens,
        int PromptTokens,
        int CompletionTokens,
        string ResponseMode,
        string FinishReason,
        bool Success,
        string FailureType,
        bool ReasoningContentPresent,
        int RawReasoningContentLength)
    {
        /// <summary>
        /// A default (Undefined) payload is stored as "{}", so a cache hit returns an empty JSON
        /// object rather than an undefined element.
        /// </summary>
        public static CachedProviderResponse FromResponse(LlmProviderResponse response)
            => new(
                response.Payload.ValueKind == JsonValueKind.Undefined ? "{}" : response.Payload.GetRawText(),
                response.TextContent,
                response.TotalTokens,
                response.PromptTokens,
                response.CompletionTokens,
                response.ResponseMode,
                response.FinishReason,
                response.Success,
                response.FailureType,
                response.ReasoningContentPresent,
                response.RawReasoningContentLength);

        /// <summary>
        /// Parses the stored JSON on every call and clones the root, giving each hit an element
        /// that does not depend on the parsed document.
        /// </summary>
        public LlmProviderResponse ToResponse()
            => new(
                JsonDocument.Parse(PayloadJson).RootElement.Clone(),
                TextContent,
                TotalTokens,
                PromptTokens,
                CompletionTokens,
                ResponseMode,
                FinishReason,
                Success,
                FailureType,
                ReasoningContentPresent,
                RawReasoningContentLength);
    }
}
