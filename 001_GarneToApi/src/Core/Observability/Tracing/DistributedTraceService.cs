/*
 * Records trace spans in memory, grouped per trace id under a lock. Callers can end spans and read
 * back a whole trace or its first failed span.
 */
namespace GarneTo.Api.Core.Observability.Tracing;

public sealed class DistributedTraceService
{
    private readonly Dictionary<string, List<TraceSpan>> _spans = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Trace ids begin with the task id, followed by a GUID written as 32 hex digits without
    /// dashes.
    /// </summary>
    public string CreateTraceId(string taskId) => $"{taskId}-{Guid.NewGuid():N}";

    public TraceSpan StartSpan(
        string traceId,
        string taskId,
        string name,
        string? parentSpanId = null,
        IReadOnlyDictionary<string, string>? links = null)
    {
        var span = new TraceSpan { TraceId = traceId, TaskId = taskId, Name = name, ParentSpanId = parentSpanId, Links = links ?? new Dictionary<string, string>() };
        lock (_spans)
        {
            if (!_spans.TryGetValue(traceId, out var collection)) { collection = []; _spans[traceId] = collection; }
            collection.Add(span);
        }
        return span;
    }

    /// <summary>
    /// Ending a span changes the span object already held in the trace list, outside the lock, so
    /// later reads of the trace see the new status.
    /// </summary>
    public void EndSpan(TraceSpan span, bool succeeded, string? failureReason = null)
    {
        span.Status = succeeded ? "succeeded" : "failed";
        span.FailureReason = failureReason;
        span.EndedAtUtc = DateTimeOffset.UtcNow;
    }

    public IReadOnlyList<TraceSpan> GetTrace(string traceId)
    {
        lock (_spans) { return _spans.TryGetValue(traceId, out var spans) ? spans.ToArray() : []; }
    }

    /// <summary>
    /// Spans are checked in the order they were started, so the earliest-started failed span is
    /// returned, or null if none has failed.
    /// </summary>
    public TraceSpan? GetFailingSpan(string traceId) => GetTrace(traceId)
        .FirstOrDefault(span => string.Equals(span.Status, "failed", StringComparison.OrdinalIgnoreCase));
}
