/*
 * Keeps an in-memory list of timeline events per task and copies each recorded event into a run
 * ledger. Record is the one place events are stored: the mode-transition and continuity helpers
 * only build a succeeded Stage event with a fixed Stage key and a readable title, then pass it
 * through Record. Task ids match regardless of case, so "Task1" and "task1" share a list.
 * GetEvents returns a copy sorted by time, taken under the same lock that appends use.
 */
using System.Collections.Concurrent;
using GarneTo.Api.Core.Agent.RunLedger;

namespace GarneTo.Api.Core.Agent.Timeline;

public sealed class AgentTimelineService : IAgentTimelineService
{
    /// <summary>
    /// Each value is a plain List, so every read or write on it takes a lock on that list instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<AgentTimelineEvent>> _events = new(StringComparer.OrdinalIgnoreCase);
    private readonly IAgentRunLedger _runLedger;

    public AgentTimelineService(IAgentRunLedger? runLedger = null)
    {
        // Without a ledger, falls back to NullAgentRunLedger.Instance so Record can call Append
        // with no null check.
        _runLedger = runLedger ?? NullAgentRunLedger.Instance;
    }

    public AgentTimelineEvent Record(AgentTimelineEvent timelineEvent)
    {
        // Under contention GetOrAdd may run the factory more than once, but only one list is
        // stored and every caller gets that same list.
        var events = _events.GetOrAdd(timelineEvent.TaskId, static _ => []);
        lock (events)
        {
            events.Add(timelineEvent);
        }

        // Runs outside the lock, so ledger order across threads can differ from list order; if
        // Append throws, the event stays in the list but the caller still gets the exception.
        _runLedger.Append(AgentRunLedgerEntryFactory.FromTimeline(timelineEvent));
        return timelineEvent;
    }

    public IReadOnlyList<AgentTimelineEvent> GetEvents(string taskId)
    {
        if (!_events.TryGetValue(taskId, out var events))
        {
            // An unknown task id gives an empty list, not an error.
            return [];
        }

        lock (events)
        {
            // Sorting into a new array gives a snapshot that callers can enumerate while other
            // threads keep recording; events with the same timestamp keep insertion order because
            // OrderBy is stable.
            return events.OrderBy(e => e.CreatedAt).ToArray();
        }
    }

    public AgentTimelineEvent RecordModeTransition(string taskId, string fromMode, string toMode, string? reason = null)
    {
        var timelineEvent = new AgentTimelineEvent
        {
            TaskId = taskId,
            Stage = "mode_transition",
            Type = AgentTimelineEventType.Stage,
            Status = AgentTimelineStatus.Succeeded,
            Title = $"Mode transition: {fromMode} → {toMode}",
            Message = reason ?? $"Switched from {fromMode} to {toMode}",
            Data = new { From = fromMode, To = toMode, Reason = reason }
        };

        return Record(timelineEvent);
    }

    public AgentTimelineEvent RecordContinuityDecision(string taskId, GarneTo.Api.Core.Agent.Session.ContinuationMode continuationMode, string? parentTaskId = null, string? workItemId = null, string? description = null)
    {
        // Known modes map to readable labels, and any other value falls back to its enum name via
        // ToString.
        var modeLabel = continuationMode switch
        {
            GarneTo.Api.Core.Agent.Session.ContinuationMode.NewTask => "New Task",
            GarneTo.Api.Core.Agent.Session.ContinuationMode.ActiveContinuation => "Active Continuation",
            GarneTo.Api.Core.Agent.Session.ContinuationMode.NarrowedContinuation => "Narrowed Continuation",
            GarneTo.Api.Core.Agent.Session.ContinuationMode.ArtifactUpdate => "Artifact Update",
            GarneTo.Api.Core.Agent.Session.ContinuationMode.BranchFromPrior => "Branch from Prior",
            GarneTo.Api.Core.Agent.Session.ContinuationMode.ClarificationResponse => "Clarification Response",
            _ => continuationMode.ToString()
        };

        var timelineEvent = new AgentTimelineEvent
        {
            TaskId = taskId,
            Stage = "continuity_decision",
            Type = AgentTimelineEventType.Stage,
            Status = AgentTimelineStatus.Succeeded,
            Title = $"Continuity: {modeLabel}",
            Message = description ?? $"Continuation resolved as {modeLabel}",
            Data = new { ContinuationMode = continuationMode.ToString(), ParentTaskId = parentTaskId, WorkItemId = workItemId }
        };

        return Record(timelineEvent);
    }
}
