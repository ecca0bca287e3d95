/*
 * Carries a provider reply in normalized form: the raw JSON payload, the extracted text, token
 * counts, and optional reasoning and failure details, with Success defaulting to true.
 */
using System.Text.Json;

namespace GarneTo.Api.Infrastructure.LLM.Models;

/// <summary>
/// Normalized provider response used by the owner model abstraction.
/// </summary>
public sealed record LlmProviderResponse(
    JsonElement Payload,
    string? TextContent,
    int TotalTokens,
    int PromptTokens,
    int CompletionTokens,
    string ResponseMode,
    string? FinishReason = null,
    bool Success = true,
    string? FailureType = null,
    bool ReasoningContentPresent = false,
    int RawReasoningContentLength = 0,
    string? CurrentUnderstanding = null,
    string? ActionRationale = null,
    int CachedPromptTokens = 0,
    string? Model = null)
{
    /// <summary>
    /// Shared zero-token reply around an empty JSON object. Clone yields an element that does not
    /// depend on the parsed document's lifetime.
    /// </summary>
    public static readonly LlmProviderResponse Empty = new(
        Payload: JsonDocument.Parse("{}").RootElement.Clone(),
        TextContent: null,
        TotalTokens: 0,
        PromptTokens: 0,
        CompletionTokens: 0,
        ResponseMode: "complete");
}
