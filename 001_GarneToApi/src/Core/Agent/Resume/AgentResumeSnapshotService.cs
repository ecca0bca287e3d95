/*
 * Assembles what is needed to resume an agent run: a resolved session id, the session's state
 * snapshot, the newest checkpoint, three run-ledger slices and short text hints. BuildAsync calls
 * the key resolver first, because the resolved id gates the session-state and checkpoint lookups
 * and keys the session ledger. The variant without stores returns the inputs unchanged, with the
 * other fields null or empty.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core.Agent.Checkpoints;
using GarneTo.Api.Core.Agent.RunLedger;
using GarneTo.Api.Core.Agent.Session;

namespace GarneTo.Api.Core.Agent.Resume;

/// <summary>
/// Has no backing stores and no state, so it is shared through Instance; its snapshot echoes the
/// three inputs.
/// </summary>
public sealed class NullAgentResumeSnapshotService : IAgentResumeSnapshotService
{
    public static readonly NullAgentResumeSnapshotService Instance = new();

    private NullAgentResumeSnapshotService()
    {
    }

    public Task<AgentResumeSnapshot> BuildAsync(
        string? taskId,
        string? sessionId,
        string? workspaceRoot,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new AgentResumeSnapshot
        {
            TaskId = taskId,
            SessionId = sessionId,
            WorkspaceRoot = workspaceRoot
        });
    }
}

/// <summary>
/// Result of BuildAsync. The list properties default to empty arrays rather than null, so consumers
/// can enumerate them even when a source had nothing.
/// </summary>
public sealed class AgentResumeSnapshot
{
    public string? TaskId { get; init; }

    public string? SessionId { get; init; }

    public string? WorkspaceRoot { get; init; }

    public SessionStateSnapshot? SessionState { get; init; }

    public string? LatestCheckpointId { get; init; }

    public string? LatestCheckpointStatus { get; init; }

    public string? ContinuationObjective { get; init; }

    public string? FrontierSummary { get; init; }

    public AgentActionAwarenessSummary? ActionAwareness { get; init; }

    public IReadOnlyList<AgentRunLedgerEntry> TaskLedger { get; init; } = Array.Empty<AgentRunLedgerEntry>();

    public IReadOnlyList<AgentRunLedgerEntry> SessionLedger { get; init; } = Array.Empty<AgentRunLedgerEntry>();

    public IReadOnlyList<AgentRunLedgerEntry> PolicyLedger { get; init; } = Array.Empty<AgentRunLedgerEntry>();

    public IReadOnlyList<string> ResumeHints { get; init; } = Array.Empty<string>();
}

public sealed class AgentResumeSnapshotService : IAgentResumeSnapshotService
{
    private readonly ISessionContextKeyResolver _sessionKeyResolver;
    private readonly ISessionContextEngine _sessionContextEngine;
    private readonly IInvestigationCheckpointStore _checkpointStore;
    private readonly IAgentRunLedger _runLedger;

    public AgentResumeSnapshotService(
        ISessionContextKeyResolver sessionKeyResolver,
        ISessionContextEngine sessionContextEngine,
        IInvestigationCheckpointStore checkpointStore,
        IAgentRunLedger runLedger)
    {
        _sessionKeyResolver = sessionKeyResolver;
        _sessionContextEngine = sessionContextEngine;
        _checkpointStore = checkpointStore;
        _runLedger = runLedger;
    }

    public async Task<AgentResumeSnapshot> BuildAsync(
        string? taskId,
        string? sessionId,
        string? workspaceRoot,
        CancellationToken cancellationToken = default)
    {
        // The resolved id, not the raw sessionId, is what the result reports. A blank resolved id
        // skips session state, the checkpoint and the session ledger.
        var resolvedSessionId = _sessionKeyResolver.Resolve(sessionId, workspaceRoot);
        var sessionState = string.IsNullOrWhiteSpace(resolvedSessionId)
            ? null
            : await _sessionContextEngine.GetSnapshotAsync(
                new AgentRequest
                {
                    SessionId = sessionId,
                    Context = new GarneTo.Api.Contracts.Models.AgentRequestContext
                    {
                        WorkspaceRoot = workspaceRoot
                    }
                },
                cancellationToken);
        // Needs both a resolved session and a workspace root. A resumable checkpoint is preferred,
        // and the newest checkpoint of any status is used only when there is none, so
        // LatestCheckpointStatus can show a non-resumable state.
        var latestCheckpoint = string.IsNullOrWhiteSpace(resolvedSessionId) || string.IsNullOrWhiteSpace(workspaceRoot)
            ? null
            : _checkpointStore.TryGetLatestResumable(resolvedSessionId, workspaceRoot)
              ?? _checkpointStore.TryGetLatest(resolvedSessionId, workspaceRoot);
        // A blank task or session id yields an empty list instead of a ledger query; each of these
        // two queries passes 300 as its second argument.
        var taskLedger = !string.IsNullOrWhiteSpace(taskId)
            ? _runLedger.GetEntries(taskId, 300)
            : Array.Empty<AgentRunLedgerEntry>();
        var sessionLedger = !string.IsNullOrWhiteSpace(resolvedSessionId)
            ? _runLedger.GetEntries(resolvedSessionId, 300)
            : Array.Empty<AgentRunLedgerEntry>();
        // The policy stream is read under the fixed id "policy" no matter what the inputs are.
        var policyLedger = _runLedger.GetEntries("policy", 100);

        // The two fallbacks run in opposite directions. The checkpoint's ContinuationObjective
        // beats the session's ActiveObjective, while the session's ActionAwareness beats the
        // checkpoint's summary. For example, a checkpoint without an objective plus a session with
        // objective X yields X.
        return new AgentResumeSnapshot
        {
            TaskId = taskId,
            SessionId = resolvedSessionId,
            WorkspaceRoot = workspaceRoot,
            SessionState = sessionState,
            LatestCheckpointId = latestCheckpoint?.CheckpointId,
            LatestCheckpointStatus = latestCheckpoint?.Status.ToString(),
            ContinuationObjective = latestCheckpoint?.ContinuationObjective ?? sessionState?.ActiveObjective,
            FrontierSummary = latestCheckpoint?.FrontierSummary,
            ActionAwareness = sessionState?.ActionAwareness ?? latestCheckpoint?.ActionAwarenessSummary,
            TaskLedger = taskLedger,
            SessionLedger = sessionLedger,
            PolicyLedger = policyLedger,
            ResumeHints = BuildResumeHints(sessionState, latestCheckpoint, taskLedger, sessionLedger)
        };
    }

    /// <summary>
    /// Adds up to three hints in a fixed order: the checkpoint, the session's awareness text, then
    /// the last blocked event. Each appears only when its source exists, so the list can be empty.
    /// </summary>
    private static IReadOnlyList<string> BuildResumeHints(
        SessionStateSnapshot? sessionState,
        InvestigationCheckpointRecord? checkpoint,
        IReadOnlyList<AgentRunLedgerEntry> taskLedger,
        IReadOnlyList<AgentRunLedgerEntry> sessionLedger)
    {
        var hints = new List<string>();
        if (checkpoint is not null)
        {
            hints.Add($"Resume from checkpoint {checkpoint.CheckpointId} ({checkpoint.Status}).");
        }

        if (sessionState?.ActionAwareness is not null && !string.IsNullOrWhiteSpace(sessionState.ActionAwareness.SummaryText))
        {
            hints.Add(sessionState.ActionAwareness.SummaryText);
        }

        // Session entries follow task entries before LastOrDefault, so any matching session entry
        // wins. For example, task ledger [Error] plus session ledger [Blocked] reports the Blocked
        // entry.
        var blocked = taskLedger.Concat(sessionLedger).LastOrDefault(entry =>
            string.Equals(entry.Status, "Blocked", StringComparison.OrdinalIgnoreCase)
            || string.Equals(entry.Status, "denied", StringComparison.OrdinalIgnoreCase)
            || string.Equals(entry.Status, "Error", StringComparison.OrdinalIgnoreCase));
        if (blocked is not null)
        {
            hints.Add($"Last blocked event: {blocked.Source}/{blocked.EventType}: {blocked.Message}");
        }

        return hints;
    }
}
