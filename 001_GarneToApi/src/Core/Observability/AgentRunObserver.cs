/*
 * Turns agent run lifecycle calls into observability events. Each public method fixes the event
 * name, success flag and error code, then hands them to one private builder. The builder fills the
 * request, user and session identifiers from the ambient context and passes the event to the
 * writer. Failure and cancellation are both marked unsuccessful, and cancellation uses the error
 * code "cancelled".
 */
using GarneTo.Api.Core.Observability;

namespace GarneTo.Api.Core.Observability;

public sealed class AgentRunObserver
{
    private readonly IObservabilityEventWriter _events;
    private readonly IObservabilityContextAccessor _context;

    public AgentRunObserver(IObservabilityEventWriter events, IObservabilityContextAccessor context)
    { _events = events; _context = context; }

    public void Started(string runId, string? taskId = null, string? mode = null) =>
        Write("agent.run.started", runId, taskId, true, mode, null);
    public void Completed(string runId, string? taskId = null) =>
        Write("agent.run.completed", runId, taskId, true, null, null);
    public void Failed(string runId, string errorCode, string? taskId = null) =>
        Write("agent.run.failed", runId, taskId, false, null, errorCode);
    public void Cancelled(string runId, string? taskId = null) =>
        Write("agent.run.cancelled", runId, taskId, false, null, "cancelled");

    private void Write(string name, string runId, string? taskId, bool success, string? mode, string? error)
    {
        var context = _context.Current;
        // TaskId falls back to the context's value only when the caller passes none, and the
        // TryWrite result is discarded.
        _events.TryWrite(new ObservabilityEvent
        {
            Name = name,
            Category = "agent",
            RunId = runId,
            TaskId = taskId ?? context?.TaskId,
            RequestId = context?.RequestId,
            UserId = context?.UserId,
            SessionId = context?.SessionId,
            Success = success,
            ErrorCode = error,
            Metadata = mode is null ? new() : new Dictionary<string, string> { ["mode"] = mode }
        });
    }
}

public sealed class NullObservabilityEventWriter : IObservabilityEventWriter
{
    public static NullObservabilityEventWriter Instance { get; } = new();
    /// <summary>
    /// Returns true for every event without keeping it, so callers always see success.
    /// </summary>
    public bool TryWrite(ObservabilityEvent observabilityEvent) => true;
}
