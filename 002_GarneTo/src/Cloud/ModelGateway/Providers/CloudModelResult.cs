namespace GarneTo.Cloud.ModelGateway.Providers;

/// <summary>
/// One non-streamed model reply with its token usage; a failed call is a result with Success false
/// and FailureType set, not an exception.
/// </summary>
public sealed record CloudModelResult(
    string Content,
    long PromptTokens,
    long CompletionTokens,
    long TotalTokens,
    string ResponseMode,
    // Reason the model stopped, when reported (e.g. "length" when it hit the token ceiling).
    string? FinishReason = null,
    // Success by default; FailureType is only set on a deliberately-built non-success result.
    bool Success = true,
    string? FailureType = null,
    // Value-free reasoning diagnostics: whether reasoning was present and its raw character length.
    bool ReasoningContentPresent = false,
    int RawReasoningContentLength = 0,
    // Provider-reported cached (reused-prefix) prompt tokens from usage metadata; 0 when absent.
    long CachedPromptTokens = 0
);

/// <summary>
/// One streamed fragment; token counts and FinishReason are expected only on the chunk with IsFinal
/// set, and stay 0 or null otherwise.
/// </summary>
public sealed record CloudModelStreamChunk(
    string? Delta,
    string? ReasoningDelta = null,
    bool IsFinal = false,
    long TotalTokens = 0,
    long PromptTokens = 0,
    long CompletionTokens = 0,
    string? FinishReason = null,
    // Provider-reported cached (reused-prefix) prompt tokens; 0 when absent.
    long CachedPromptTokens = 0
);
