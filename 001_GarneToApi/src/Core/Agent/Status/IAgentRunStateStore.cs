/*
 * Keeps run state per task id. Record takes a status event and returns the resulting snapshot. The
 * other methods attach command executions, checkpoints, action and verification results, and
 * awareness state. Get may return null, and history entries are built per task or listed, 50 most
 * recent by default.
 */
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Status;

public interface IAgentRunStateStore
{
    AgentRunStateSnapshot Record(AgentStatusEvent statusEvent);
    AgentRunStateSnapshot? Get(string taskId);
    void RecordCommandExecution(string taskId, AgentCommandExecutionEvent commandEvent);
    void RecordCheckpoint(string taskId, AgentCheckpointSummary checkpoint);
    void RecordActionResult(string taskId, AgentActionExecutionResult result);
    void RecordVerificationResult(string taskId, AgentVerificationResult result);
    void UpdateActionAwareness(string taskId, AgentActionAwarenessState state);
    IReadOnlyList<AgentRunHistoryEntry> ListRecent(int maxEntries = 50);
    AgentRunHistoryEntry BuildHistoryEntry(string taskId);
}
