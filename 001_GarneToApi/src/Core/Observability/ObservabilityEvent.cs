/*
 * Describes one observability event as an immutable record. Only name and category are required.
 * Identity and timestamp default to a fresh GUID and the current UTC time at construction, and the
 * optional fields stay null when they don't apply.
 */
using GarneTo.Api.Core.Observability;

namespace GarneTo.Api.Core.Observability;

public sealed record ObservabilityEvent
{
    public Guid EventId { get; init; } = Guid.NewGuid();
    public required string Name { get; init; }
    public required string Category { get; init; }
    public ObservabilitySeverity Severity { get; init; } = ObservabilitySeverity.Information;
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
    public string? RequestId { get; init; }
    public string? UserId { get; init; }
    public string? SessionId { get; init; }
    public string? TaskId { get; init; }
    public string? RunId { get; init; }
    public string? PhaseId { get; init; }
    public string? LlmCallId { get; init; }
    /// <summary>
    /// Nullable, so events with no outcome leave it unset rather than reporting false.
    /// </summary>
    public bool? Success { get; init; }
    public long? DurationMs { get; init; }
    public string? Provider { get; init; }
    public string? Model { get; init; }
    public int? InputTokens { get; init; }
    public int? OutputTokens { get; init; }
    public string? ErrorCode { get; init; }
    /// <summary>
    /// Defaults to an empty dictionary, so readers need no null check unless a caller sets null
    /// explicitly.
    /// </summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Names must be 3 to 128 characters of lowercase letters, digits, dots or underscores, e.g.
    /// "agent.run.failed" passes but "Agent.Run" and "ab" fail.
    /// </summary>
    public static bool IsValidName(string name) =>
        name is { Length: > 2 and <= 128 } && name.All(c => char.IsLower(c) || char.IsDigit(c) || c == '.' || c == '_');
}
