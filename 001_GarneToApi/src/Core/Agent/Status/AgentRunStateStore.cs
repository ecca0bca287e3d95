/*
 * Keeps the live state of each agent task in memory and mirrors changes to a run ledger. Each
 * public Record or Update call finds or creates the task's Entry and changes it under that entry's
 * own lock. Where one applies, it then appends a ledger entry, and finally rebuilds the task's row
 * in a shared history cache guarded by a separate lock. Entries keep only the latest few events,
 * commands, checkpoints and results, so snapshots and history rows describe a bounded window of a
 * run. Without a ledger the store writes to the null ledger instance.
 */
using System.Collections.Concurrent;
using System.Linq;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core.Agent.RunLedger;

namespace GarneTo.Api.Core.Agent.Status;

public sealed class AgentRunStateStore : IAgentRunStateStore
{
    /// <summary>
    /// Per-task caps: when a list grows past its cap the oldest items at the front are removed, so
    /// only the newest 40 events or 20 of each other kind remain.
    /// </summary>
    private const int MaxRecentEvents = 40;
    private const int MaxRecentCommands = 20;
    private const int MaxRecentCheckpoints = 20;
    private const int MaxRecentActionResults = 20;
    private const int MaxRecentVerificationResults = 20;
    /// <summary>
    /// Cap on history rows across all tasks; rows beyond it are dropped from the front of the
    /// cache, which holds them in the order tasks were first added.
    /// </summary>
    private const int MaxHistoryEntries = 200;

    private readonly IAgentRunLedger _runLedger;
    /// <summary>
    /// Task ids match case-insensitively, so "Task-1" and "task-1" share one entry; this class
    /// never removes entries from the dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One row per task, read and written only while holding _historySync.
    /// </summary>
    private readonly List<AgentRunHistoryEntry> _historyCache = new();
    private readonly object _historySync = new();

    public AgentRunStateStore(IAgentRunLedger? runLedger = null)
    {
        _runLedger = runLedger ?? NullAgentRunLedger.Instance;
    }

    public AgentRunStateSnapshot Record(AgentStatusEvent statusEvent)
    {
        // The snapshot is taken inside the entry's lock, so it reflects this event and nothing
        // recorded afterwards by other threads.
        var entry = _entries.GetOrAdd(statusEvent.TaskId, static taskId => new Entry(taskId));
        var snapshot = entry.Record(statusEvent);

        // Also emit to the durable ledger.
        _runLedger.Append(AgentRunLedgerEntryFactory.FromStatus(statusEvent));

        // Update the history cache for this task.
        UpdateHistoryCache(statusEvent.TaskId);

        return snapshot;
    }

    public AgentRunStateSnapshot? Get(string taskId)
    {
        // Unknown tasks give null rather than an empty snapshot; BuildHistoryEntry relies on this
        // to tell them apart.
        return _entries.TryGetValue(taskId, out var entry) ? entry.Snapshot() : null;
    }

    public void RecordCommandExecution(string taskId, AgentCommandExecutionEvent commandEvent)
    {
        var entry = _entries.GetOrAdd(taskId, static tid => new Entry(tid));
        entry.RecordCommandExecution(commandEvent);

        // Also emit to the durable ledger.
        _runLedger.Append(AgentRunLedgerEntryFactory.FromCommand(taskId, commandEvent));

        // Refresh history cache to reflect updated command count.
        UpdateHistoryCache(taskId);
    }

    public void RecordCheckpoint(string taskId, AgentCheckpointSummary checkpoint)
    {
        // Stamp TaskId if the caller didn't.
        if (string.IsNullOrWhiteSpace(checkpoint.TaskId) && !string.IsNullOrWhiteSpace(taskId))
        {
            // The caller's checkpoint object itself is changed here, before it reaches the entry
            // and the ledger, so both receive it with the task id set.
            checkpoint.TaskId = taskId;
        }

        var entry = _entries.GetOrAdd(taskId, static tid => new Entry(tid));
        entry.RecordCheckpoint(checkpoint);

        // Also emit to the durable ledger.
        _runLedger.Append(AgentRunLedgerEntryFactory.FromCheckpoint(taskId, checkpoint));

        // Refresh history cache to reflect updated checkpoint info.
        UpdateHistoryCache(taskId);
    }

    public void RecordActionResult(string taskId, AgentActionExecutionResult result)
    {
        var entry = _entries.GetOrAdd(taskId, static tid => new Entry(tid));
        entry.RecordActionResult(result);

        // Also emit to the durable ledger.
        _runLedger.Append(AgentRunLedgerEntryFactory.FromActionResult(taskId, result));

        // Refresh history cache.
        UpdateHistoryCache(taskId);
    }

    public void RecordVerificationResult(string taskId, AgentVerificationResult result)
    {
        var entry = _entries.GetOrAdd(taskId, static tid => new Entry(tid));
        entry.RecordVerificationResult(result);

        // Also emit to the durable ledger.
        _runLedger.Append(AgentRunLedgerEntryFactory.FromVerificationResult(taskId, result));

        // Refresh history cache.
        UpdateHistoryCache(taskId);
    }

    public void UpdateActionAwareness(string taskId, AgentActionAwarenessState state)
    {
        var entry = _entries.GetOrAdd(taskId, static tid => new Entry(tid));
        // Action awareness is kept only in memory; unlike the other record calls nothing is
        // appended to the ledger.
        entry.UpdateActionAwareness(state);

        // Refresh history cache.
        UpdateHistoryCache(taskId);
    }

    public IReadOnlyList<AgentRunHistoryEntry> ListRecent(int maxEntries = 50)
    {
        lock (_historySync)
        {
            // Rows come newest update first in a fresh array, so callers can enumerate it while
            // other threads keep recording; a maxEntries of zero or less gives an empty list.
            return _historyCache
                .OrderByDescending(h => h.LastUpdatedUtc)
                .Take(maxEntries)
                .ToArray();
        }
    }

    public AgentRunHistoryEntry BuildHistoryEntry(string taskId)
    {
        var snapshot = Get(taskId);
        // A task that was never recorded still gets a minimal row carrying only its id and the
        // current time.
        if (snapshot is null)
        {
            return new AgentRunHistoryEntry
            {
                TaskId = taskId,
                LastUpdatedUtc = DateTimeOffset.UtcNow,
            };
        }

        return HistoryEntry(snapshot);
    }

    /// <summary>The history entry a run's state stands for, also for a state read back from the durable store.</summary>
    internal static AgentRunHistoryEntry HistoryEntry(AgentRunStateSnapshot snapshot)
    {
        // Built only from the snapshot, so the row shares its window limits: StartedAtUtc is the
        // timestamp of the oldest event still held, which stops being the first one once more than
        // 40 distinct events were recorded. CheckpointCount and CommandCount count at most 20
        // each, and the latest checkpoint id is the last one added.
        return new AgentRunHistoryEntry
        {
            TaskId = snapshot.TaskId,
            RunId = snapshot.RunId,
            ConversationId = snapshot.ConversationId,
            Objective = snapshot.LastStatusMessage,
            Stage = snapshot.CurrentStage.ToString(),
            StatusMessage = snapshot.LastStatusMessage,
            IsRunning = snapshot.IsRunning,
            IsCompleted = snapshot.IsCompleted,
            IsFailed = snapshot.IsFailed,
            LastUpdatedUtc = snapshot.LastUpdatedUtc,
            StartedAtUtc = snapshot.RecentEvents.FirstOrDefault()?.Timestamp,
            CheckpointCount = snapshot.RecentCheckpoints.Count,
            LatestCheckpointId = snapshot.RecentCheckpoints.Count > 0
                ? snapshot.RecentCheckpoints[snapshot.RecentCheckpoints.Count - 1].CheckpointId
                : null,
            CommandCount = snapshot.RecentCommands.Count,
        };
    }

    private void UpdateHistoryCache(string taskId)
    {
        // The row is built before taking the history lock, from a snapshot taken under the entry's
        // own lock, so the two locks are never held at the same time.
        var entry = BuildHistoryEntry(taskId);
        lock (_historySync)
        {
            var existing = _historyCache.FindIndex(h => string.Equals(h.TaskId, taskId, StringComparison.OrdinalIgnoreCase));
            // An existing row is replaced in place and keeps its position, so an update never
            // triggers trimming.
            if (existing >= 0)
            {
                _historyCache[existing] = entry;
                return;
            }

            _historyCache.Add(entry);
            // Example: adding the 201st task makes the count 201 and removes one row at index 0,
            // the task first added, however recently it was updated.
            if (_historyCache.Count > MaxHistoryEntries)
            {
                _historyCache.RemoveRange(0, _historyCache.Count - MaxHistoryEntries);
            }
        }
    }

    /// <summary>
    /// Mutable state of one task; every member touches the fields only while holding _sync, and
    /// snapshots hand out arrays rather than the lists themselves.
    /// </summary>
    private sealed class Entry
    {
        private readonly object _sync = new();
        private readonly List<AgentStatusEvent> _recentEvents = new();
        private readonly List<AgentCommandExecutionEvent> _recentCommands = new();
        private readonly List<AgentCheckpointSummary> _recentCheckpoints = new();
        private readonly List<AgentActionExecutionResult> _recentActionResults = new();
        private readonly List<AgentVerificationResult> _recentVerificationResults = new();
        private readonly string _taskId;
        private string? _runId;
        private string? _conversationId;
        /// <summary>
        /// Holds the enum's default value until the first status event arrives.
        /// </summary>
        private AgentStage _currentStage;
        private string _lastStatusMessage = string.Empty;
        /// <summary>
        /// A fresh entry counts as running even before any status event, for example when a command
        /// is recorded first.
        /// </summary>
        private bool _isRunning = true;
        private bool _isWaitingForApproval;
        private bool _isCompleted;
        private bool _isFailed;
        private DateTimeOffset _lastUpdatedUtc = DateTimeOffset.UtcNow;
        private AgentActionAwarenessState? _actionAwarenessState;

        public Entry(string taskId)
        {
            _taskId = taskId;
        }

        public AgentRunStateSnapshot Record(AgentStatusEvent statusEvent)
        {
            lock (_sync)
            {
                // A null run or conversation id keeps the earlier value, while stage, message and
                // timestamp always take the new event's values.
                _runId = statusEvent.RunId ?? _runId;
                _conversationId = statusEvent.ConversationId ?? _conversationId;
                _currentStage = statusEvent.Stage;
                _lastStatusMessage = statusEvent.Message;
                _lastUpdatedUtc = statusEvent.Timestamp;
                // The flags are recomputed from this event alone, so a non-terminal event after a
                // Completed one sets IsCompleted back to false and IsRunning to true. Example: a
                // terminal event with Error severity at stage Validation marks the run failed.
                _isWaitingForApproval = statusEvent.Stage is AgentStage.ApprovalRequired or AgentStage.WaitingForApproval || statusEvent.RequiresUserAction;
                _isCompleted = statusEvent.Stage == AgentStage.Completed || (statusEvent.IsTerminal && statusEvent.Severity == AgentStatusSeverity.Success);
                _isFailed = statusEvent.Stage == AgentStage.Failed
                            || statusEvent.Stage == AgentStage.Cancelled
                            || (statusEvent.Severity == AgentStatusSeverity.Error && statusEvent.IsTerminal);
                _isRunning = !_isCompleted && !_isFailed;

                // Only back-to-back repeats are skipped, and only from the event list; the flags
                // and last message above are still updated.
                if (!IsDuplicate(statusEvent))
                {
                    // A clone is stored so later changes to the caller's event or its metadata
                    // dictionary do not alter the retained events.
                    _recentEvents.Add(Clone(statusEvent));
                    if (_recentEvents.Count > MaxRecentEvents)
                    {
                        _recentEvents.RemoveRange(0, _recentEvents.Count - MaxRecentEvents);
                    }
                }

                // Taking the snapshot while already holding _sync works because C# locks are
                // reentrant for the same thread.
                return Snapshot();
            }
        }

        public void RecordCommandExecution(AgentCommandExecutionEvent commandEvent)
        {
            lock (_sync)
            {
                _recentCommands.Add(commandEvent);
                if (_recentCommands.Count > MaxRecentCommands)
                {
                    _recentCommands.RemoveRange(0, _recentCommands.Count - MaxRecentCommands);
                }
            }
        }

        public void RecordCheckpoint(AgentCheckpointSummary checkpoint)
        {
            lock (_sync)
            {
                _recentCheckpoints.Add(checkpoint);
                if (_recentCheckpoints.Count > MaxRecentCheckpoints)
                {
                    _recentCheckpoints.RemoveRange(0, _recentCheckpoints.Count - MaxRecentCheckpoints);
                }
            }
        }

        public void RecordActionResult(AgentActionExecutionResult result)
        {
            lock (_sync)
            {
                _recentActionResults.Add(result);
                if (_recentActionResults.Count > MaxRecentActionResults)
                {
                    _recentActionResults.RemoveRange(0, _recentActionResults.Count - MaxRecentActionResults);
                }
            }
        }

        public void RecordVerificationResult(AgentVerificationResult result)
        {
            lock (_sync)
            {
                _recentVerificationResults.Add(result);
                if (_recentVerificationResults.Count > MaxRecentVerificationResults)
                {
                    _recentVerificationResults.RemoveRange(0, _recentVerificationResults.Count - MaxRecentVerificationResults);
                }
            }
        }

        public void UpdateActionAwareness(AgentActionAwarenessState state)
        {
            lock (_sync)
            {
                // Only the latest awareness state is kept; each call replaces the previous one.
                _actionAwarenessState = state;
            }
        }

        public AgentRunStateSnapshot Snapshot()
        {
            lock (_sync)
            {
                // Events are cloned again so callers cannot change stored events through the
                // snapshot, and the other lists are copied into arrays. The awareness summary adds
                // the "Next:" part only when a next action is set.
                return new AgentRunStateSnapshot
                {
                    TaskId = _taskId,
                    RunId = _runId,
                    ConversationId = _conversationId,
                    CurrentStage = _currentStage,
                    LastStatusMessage = _lastStatusMessage,
                    IsRunning = _isRunning,
                    IsWaitingForApproval = _isWaitingForApproval,
                    IsCompleted = _isCompleted,
                    IsFailed = _isFailed,
                    LastUpdatedUtc = _lastUpdatedUtc,
                    RecentEvents = _recentEvents.Select(Clone).ToArray(),
                    RecentCommands = _recentCommands.ToArray(),
                    RecentCheckpoints = _recentCheckpoints.ToArray(),
                    RecentActionResults = _recentActionResults.ToArray(),
                    RecentVerificationResults = _recentVerificationResults.ToArray(),
                    ActionAwareness = _actionAwarenessState is null
                        ? null
                        : new AgentActionAwarenessSummary
                        {
                            SummaryText = _actionAwarenessState.NextRecommendedAction is not null
                                ? $"Last action: {_actionAwarenessState.LastActionType} ({_actionAwarenessState.LastActionStatus}). Next: {_actionAwarenessState.NextRecommendedAction}"
                                : $"Last action: {_actionAwarenessState.LastActionType} ({_actionAwarenessState.LastActionStatus}).",
                        },
                };
            }
        }

        private bool IsDuplicate(AgentStatusEvent candidate)
        {
            // Compares only with the newest stored event: stage, event type and message must match
            // exactly, file path and technical code ignoring case, and timestamp, severity and
            // metadata are not compared.
            var last = _recentEvents.Count == 0 ? null : _recentEvents[_recentEvents.Count - 1];
            return last is not null &&
                   last.Stage == candidate.Stage &&
                   last.EventType == candidate.EventType &&
                   string.Equals(last.Message, candidate.Message, StringComparison.Ordinal) &&
                   string.Equals(last.RelatedFilePath, candidate.RelatedFilePath, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(last.TechnicalCode, candidate.TechnicalCode, StringComparison.OrdinalIgnoreCase);
        }

        private static AgentStatusEvent Clone(AgentStatusEvent value)
        {
            // Metadata is copied into a new case-insensitive dictionary, so key lookups on stored
            // events ignore case whatever comparer the source used.
            return new AgentStatusEvent
            {
                TaskId = value.TaskId,
                RunId = value.RunId,
                ConversationId = value.ConversationId,
                Stage = value.Stage,
                EventType = value.EventType,
                Severity = value.Severity,
                Message = value.Message,
                TechnicalCode = value.TechnicalCode,
                Timestamp = value.Timestamp,
                Metadata = new Dictionary<string, string>(value.Metadata, StringComparer.OrdinalIgnoreCase),
                RelatedFilePath = value.RelatedFilePath,
                IsTerminal = value.IsTerminal,
                RequiresUserAction = value.RequiresUserAction,
                UserActionType = value.UserActionType,
                CorrelationId = value.CorrelationId,
            };
        }
    }
}
