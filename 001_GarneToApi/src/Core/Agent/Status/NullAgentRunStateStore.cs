/*
 * Implements the run state store as a no-op for when no state should be kept: nothing is stored,
 * lookups find nothing and history is always empty.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.ActionAwareness;

namespace GarneTo.Api.Core.Agent.Status;

public sealed class NullAgentRunStateStore : IAgentRunStateStore
{
    public static readonly NullAgentRunStateStore Instance = new();

    /// <summary>
    /// Returns a snapshot built from the event alone, with stage and flags left at the snapshot
    /// type's defaults, so each call is independent of earlier ones.
    /// </summary>
    public AgentRunStateSnapshot Record(AgentStatusEvent statusEvent)
        => new()
        {
            TaskId = statusEvent.TaskId,
            RunId = statusEvent.RunId,
            ConversationId = statusEvent.ConversationId,
            LastStatusMessage = statusEvent.Message,
            LastUpdatedUtc = statusEvent.Timestamp,
        };

    public AgentRunStateSnapshot? Get(string taskId) => null;

    public void RecordCommandExecution(string taskId, AgentCommandExecutionEvent commandEvent) { }

    public void RecordCheckpoint(string taskId, AgentCheckpointSummary checkpoint) { }

    public void RecordActionResult(string taskId, AgentActionExecutionResult result) { }

    public void RecordVerificationResult(string taskId, AgentVerificationResult result) { }

    public void UpdateActionAwareness(string taskId, AgentActionAwarenessState state) { }

    public IReadOnlyList<AgentRunHistoryEntry> ListRecent(int maxEntries = 50) => Array.Empty<AgentRunHistoryEntry>();

    /// <summary>
    /// Matches the real store's row for an unknown task, carrying only the id and the current time.
    /// </summary>
    public AgentRunHistoryEntry BuildHistoryEntry(string taskId)
        => new()
        {
            TaskId = taskId,
            LastUpdatedUtc = DateTimeOffset.UtcNow,
        };
}
