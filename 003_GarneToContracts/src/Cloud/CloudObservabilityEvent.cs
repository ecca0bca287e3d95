namespace GarneTo.Contracts.Cloud;

/// <summary>
/// Client-emitted observability event sent to GarneTo Cloud.
/// </summary>
public sealed record CloudObservabilityEvent(
    Guid EventId,
    string Name,
    string Category,
    string Severity,
    DateTimeOffset TimestampUtc,
    string? RequestId = null,
    string? SessionId = null,
    string? TaskId = null,
    string? RunId = null,
    string? PhaseId = null,
    string? LlmCallId = null,
    bool? Success = null,
    long? DurationMs = null,
    string? Provider = null,
    string? Model = null,
    long? InputTokens = null,
    long? OutputTokens = null,
    string? ErrorCode = null,
    decimal? SettledCredits = null,
    IReadOnlyDictionary<string, string>? Metadata = null);
