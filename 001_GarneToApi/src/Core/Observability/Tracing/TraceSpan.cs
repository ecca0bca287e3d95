/*
 * Mutable record of one trace span. Identity, parent link and start time are fixed at creation,
 * while status, failure reason and end time change as the span finishes.
 */
namespace GarneTo.Api.Core.Observability.Tracing;

public sealed class TraceSpan
{
    public string TraceId { get; init; } = string.Empty;
    public string SpanId { get; init; } = Guid.NewGuid().ToString("N");
    public string? ParentSpanId { get; init; }
    public string TaskId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Starts as "running", and EndedAtUtc stays null until set.
    /// </summary>
    public string Status { get; set; } = "running";
    public string? FailureReason { get; set; }
    public DateTimeOffset StartedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? EndedAtUtc { get; set; }
    public IReadOnlyDictionary<string, string> Links { get; init; } =
        new Dictionary<string, string>();
}
