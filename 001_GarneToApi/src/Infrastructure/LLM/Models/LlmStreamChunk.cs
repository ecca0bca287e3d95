namespace GarneTo.Api.Infrastructure.LLM.Models;

/// <summary>
/// One streamed chunk from a provider. For native streams this is incremental;
/// for SDK-backed fallbacks this is the synthetic final chunk carrying the
/// complete text in Delta.
/// </summary>
public sealed record LlmStreamChunk(
    string? Delta,
    string? ReasoningDelta = null,
    bool IsFinal = false,
    int TotalTokens = 0,
    int PromptTokens = 0,
    int CompletionTokens = 0,
    string? FinishReason = null,
    int CachedPromptTokens = 0,
    string? Model = null);
