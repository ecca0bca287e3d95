/*
 * Keeps one session context record per scoped session id in the session store and updates it as
 * agent requests start, complete, branch, compress and report actions. The key resolver builds
 * each scoped id from a session id and a workspace root. Each update loads the record, changes
 * fields, stamps UpdatedAtUtc and saves it back. Most updates log or return when the record is
 * missing; only InitializeOrUpdateAsync and CreateBranchAsync create records. Investigation
 * checkpoints supply action-awareness data that a record lacks, and they back snapshots when no
 * record exists. Run history merges runs from the runtime run-state store, tasks from the optional
 * durable state store, and session records.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core;
using GarneTo.Api.Core.Agent.Checkpoints;
using GarneTo.Api.Core.Agent.Compression;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Status;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Session;

/// <summary>
/// Holds only injected services. Every method reads the record from the store on each call instead
/// of caching it, so two calls see each other's changes only through the store.
/// </summary>
public sealed class SessionContextEngine : ISessionContextEngine
{
    private readonly ISessionContextStore _store;
    private readonly ISessionContextKeyResolver _sessionKeyResolver;
    private readonly IAgentRunStateStore _runStateStore;
    private readonly IConversationBudgetResolver _conversationBudgetResolver;
    private readonly IInvestigationCheckpointStore _checkpointStore;
    private readonly ILogger<SessionContextEngine> _logger;
    /// <summary>
    /// Optional durable store of agent state. When it is null, run history comes only from the
    /// runtime run-state store.
    /// </summary>
    private readonly GarneTo.Api.Core.Agent.Persistence.IAgentStateStore? _stateStore;

    public SessionContextEngine(
        ISessionContextStore store,
        ISessionContextKeyResolver sessionKeyResolver,
        IAgentRunStateStore runStateStore,
        IConversationBudgetResolver conversationBudgetResolver,
        IInvestigationCheckpointStore checkpointStore,
        ILogger<SessionContextEngine> logger,
        GarneTo.Api.Core.Agent.Persistence.IAgentStateStore? stateStore = null)
    {
        _store = store;
        _sessionKeyResolver = sessionKeyResolver;
        _runStateStore = runStateStore;
        _conversationBudgetResolver = conversationBudgetResolver;
        _checkpointStore = checkpointStore;
        _logger = logger;
        _stateStore = stateStore;
    }

    /// <summary>
    /// Resolves the scoped id from the request's session id and workspace root. A blank result
    /// returns null without touching the store.
    /// </summary>
    public async Task<SessionContextRecord?> GetContextAsync(
        AgentRequest request,
        CancellationToken cancellationToken = default)
    {
        var scopedSessionId = ResolveScopedSessionId(request);
        if (string.IsNullOrWhiteSpace(scopedSessionId))
            return null;
        var record = await _store.LoadAsync(scopedSessionId, cancellationToken);
        return record;
    }

    /// <summary>
    /// Takes an id that is already scoped, so no resolution happens here. A blank id returns null.
    /// </summary>
    public async Task<SessionContextRecord?> GetContextBySessionIdAsync(
        string scopedSessionId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(scopedSessionId))
            return null;
        var record = await _store.LoadAsync(scopedSessionId, cancellationToken);
        return record;
    }

    /// <summary>
    /// Updates the existing record for the request's session, or builds a new one. Work item
    /// rotation, objective and artifact targets are decided in a fixed order before the record is
    /// saved.
    /// </summary>
    public async Task<SessionContextRecord> InitializeOrUpdateAsync(
        AgentRequest request,
        ContinuationMode mode,
        CancellationToken cancellationToken = default)
    {
        var scopedSessionId = ResolveScopedSessionId(request);
        var existing = !string.IsNullOrWhiteSpace(scopedSessionId)
            ? await _store.LoadAsync(scopedSessionId, cancellationToken)
            : null;
        // Trims the requested work item id. A blank id becomes null, so later comparisons treat it
        // as "none requested".
        var requestedWorkItemId = NormalizeWorkItemId(request.Continuation?.WorkItemId);
        // Input wins over OriginalInput. When both are blank the result is an empty string, which
        // leaves the objective and OriginalObjective unchanged further down.
        var normalizedInput = !string.IsNullOrWhiteSpace(request.Input)
            ? request.Input!
            : request.OriginalInput ?? string.Empty;

        if (existing is not null)
        {
            existing.ContinuationMode = mode;
            // Gives a record with no work item id one before rotation runs, so rotation has a
            // current id to store as ParentWorkItemId.
            EnsureWorkItemIdentity(existing, requestedWorkItemId);
            // Must run before the artifact targets are tracked: a NewTask rotation clears
            // ActiveArtifactTargets, and tracking afterwards keeps this request's own targets.
            RotateWorkItemIfNeeded(existing, requestedWorkItemId, mode, normalizedInput);
            // BuildActiveObjective also appends the new objective to ObjectiveLineage as a side
            // effect, so it runs on the record before it is saved.
            existing.ActiveObjective = BuildActiveObjective(request, existing, mode);
            existing.UpdatedAtUtc = DateTimeOffset.UtcNow;
            TrackArtifactTarget(existing.ActiveArtifactTargets, request.TargetPath);
            TrackArtifactTarget(existing.ActiveArtifactTargets, request.Continuation?.ArtifactTargetPath);

            // Prefers the checkpoint recorded as LastCheckpointId, then the latest resumable one,
            // then the latest of any kind.
            var latestCheckpoint = TryLoadLatestCheckpoint(scopedSessionId, existing.WorkspaceRoot, existing.LastCheckpointId);
            // Fills action-awareness fields only when the record has none of its own. It may also
            // set LastCheckpointId when that is blank.
            HydrateActionAwarenessFromCheckpointIfMissing(existing, latestCheckpoint);
            await _store.SaveAsync(existing, cancellationToken);
            _logger.LogInformation(
                "Updated session context. sessionId={SessionId} mode={Mode} objective={Objective}",
                scopedSessionId,
                mode,
                Truncate(existing.ActiveObjective, 80));
            return existing;
        }

        // The workspace root comes only from the request. When it is empty,
        // TryLoadLatestCheckpoint returns null and no hydration happens.
        var workspaceRoot = request.Context?.WorkspaceRoot ?? string.Empty;
        // A fresh record starts on branch "main" with the lineage holding just the input, which
        // may be an empty string. Its work item id is the requested one or a new "wi_" id.
        var record = new SessionContextRecord
        {
            SessionId = scopedSessionId ?? string.Empty,
            WorkspaceRoot = workspaceRoot,
            ActiveObjective = normalizedInput,
            OriginalObjective = normalizedInput,
            ActiveWorkItemId = requestedWorkItemId ?? CreateWorkItemId(),
            BranchId = "main",
            ContinuationMode = mode,
            ObjectiveLineage = new List<string> { normalizedInput },
            CreatedAtUtc = DateTimeOffset.UtcNow,
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };
        TrackArtifactTarget(record.ActiveArtifactTargets, request.TargetPath);
        TrackArtifactTarget(record.ActiveArtifactTargets, request.Continuation?.ArtifactTargetPath);

        var initialCheckpoint = TryLoadLatestCheckpoint(scopedSessionId, workspaceRoot);
        HydrateActionAwarenessFromCheckpointIfMissing(record, initialCheckpoint);

        // With no scoped id the record is returned to the caller but never saved, so later lookups
        // cannot find it.
        if (!string.IsNullOrWhiteSpace(scopedSessionId))
        {
            await _store.SaveAsync(record, cancellationToken);
        }

        _logger.LogInformation(
            "Created new session context. sessionId={SessionId} mode={Mode} objective={Objective}",
            scopedSessionId ?? "<none>",
            mode,
            Truncate(record.ActiveObjective, 80));
        return record;
    }

    /// <summary>
    /// Does nothing for a blank id or a missing record. The summaries, task type and resolved files
    /// are overwritten even when empty, while LastCheckpointId changes only when a checkpoint id is
    /// supplied, so a run without a new checkpoint keeps the previous one.
    /// </summary>
    public async Task UpdateAfterCompletionAsync(
        string scopedSessionId,
        string? checkpointId,
        string unresolvedWorkSummary,
        string keyFindingsSummary,
        TaskType? taskType,
        IReadOnlyList<string> resolvedFiles,
        CancellationToken cancellationToken = default,
        AgentActionAwarenessState? actionAwareness = null)
    {
        if (string.IsNullOrWhiteSpace(scopedSessionId))
            return;

        var existing = await _store.LoadAsync(scopedSessionId, cancellationToken);
        if (existing is null)
            return;

        if (!string.IsNullOrWhiteSpace(checkpointId))
        {
            existing.LastCheckpointId = checkpointId;
        }

        existing.UnresolvedWorkSummary = unresolvedWorkSummary;
        existing.KeyFindingsSummary = keyFindingsSummary;
        existing.LastTaskType = taskType;
        // The list is copied with ToList, so the record does not share the caller's list.
        existing.LastResolvedFiles = resolvedFiles.ToList();

        // Awareness fields change only when a state is passed. LastVerificationPassed is never
        // touched by this method.
        if (actionAwareness is not null)
        {
            existing.ActionAwarenessState = actionAwareness;
            existing.LastActionFailureType = actionAwareness.LastFailureType ?? string.Empty;
            existing.CompletedChangeSummary = actionAwareness.CompletedChanges.ToList();
            existing.RemainingIssueSummary = actionAwareness.RemainingIssues.ToList();
            existing.ActionAwarenessSummary = BuildAwarenessSummaryText(actionAwareness);
        }
        existing.UpdatedAtUtc = DateTimeOffset.UtcNow;

        await _store.SaveAsync(existing, cancellationToken);
        _logger.LogInformation(
            "Updated session context after completion. sessionId={SessionId} checkpointId={CheckpointId} taskType={TaskType}",
            scopedSessionId,
            checkpointId ?? "<none>",
            taskType?.ToString() ?? "<none>");
    }

    /// <summary>
    /// Builds the one-line text stored as ActionAwarenessSummary. For example, action A with status
    /// S, two completed changes, failure type F and one remaining issue gives "Last action: A (S);
    /// 2 change(s) applied. Failure: F. 1 issue(s) still open."
    /// </summary>
    private static string BuildAwarenessSummaryText(AgentActionAwarenessState state)
    {
        var actionLabel = state.LastActionType.ToString();
        var statusLabel = state.LastActionStatus.ToString();
        var completedCount = state.CompletedChanges.Count;

        var summary = completedCount > 0
            ? $"Last action: {actionLabel} ({statusLabel}); {completedCount} change(s) applied."
            : $"Last action: {actionLabel} ({statusLabel}).";

        if (!string.IsNullOrWhiteSpace(state.LastFailureType))
        {
            summary += $" Failure: {state.LastFailureType}.";
        }

        if (state.RemainingIssues.Count > 0)
        {
            summary += $" {state.RemainingIssues.Count} issue(s) still open.";
        }

        return summary;
    }

    /// <summary>
    /// Throws InvalidOperationException when the source record is missing. The new id appends
    /// ":branch:" and the branch id to the source id, so source "s1" with branch "b2" becomes
    /// "s1:branch:b2".
    /// </summary>
    public async Task<SessionContextRecord> CreateBranchAsync(
        string sourceScopedSessionId,
        string newBranchId,
        string newObjective,
        CancellationToken cancellationToken = default)
    {
        var source = await _store.LoadAsync(sourceScopedSessionId, cancellationToken);
        if (source is null)
            throw new InvalidOperationException($"Source session context not found: {sourceScopedSessionId}");

        var newScopedSessionId = $"{sourceScopedSessionId}:branch:{newBranchId}";
        // The fork gets a fresh work item id, with the source's trimmed id as its parent, and
        // extends the lineage with the new objective. Lists are copied, not shared.
        // Action-awareness and compression fields are not taken from the source.
        var forked = new SessionContextRecord
        {
            SessionId = newScopedSessionId,
            WorkspaceRoot = source.WorkspaceRoot,
            ActiveObjective = newObjective,
            OriginalObjective = source.OriginalObjective,
            ActiveWorkItemId = CreateWorkItemId(),
            ParentWorkItemId = NormalizeWorkItemId(source.ActiveWorkItemId),
            BranchId = newBranchId,
            ParentBranchId = source.BranchId,
            ObjectiveLineage = [.. source.ObjectiveLineage, newObjective],
            ActiveArtifactTargets = source.ActiveArtifactTargets.ToList(),
            LastCheckpointId = source.LastCheckpointId,
            UnresolvedWorkSummary = source.UnresolvedWorkSummary,
            KeyFindingsSummary = source.KeyFindingsSummary,
            ContinuationMode = ContinuationMode.BranchFromPrior,
            LastTaskType = source.LastTaskType,
            LastResolvedFiles = source.LastResolvedFiles.ToList(),
            CreatedAtUtc = DateTimeOffset.UtcNow,
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };

        await _store.SaveAsync(forked, cancellationToken);
        _logger.LogInformation(
            "Created branch from session context. sourceSessionId={SourceSessionId} branchId={BranchId} newSessionId={NewSessionId}",
            sourceScopedSessionId,
            newBranchId,
            newScopedSessionId);

        return forked;
    }

    /// <summary>
    /// A blank id is a no-op, so the store is never asked to delete an empty key.
    /// </summary>
    public async Task DeleteContextAsync(
        string scopedSessionId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(scopedSessionId)) return;
        await _store.DeleteAsync(scopedSessionId, cancellationToken);
    }

    /// <summary>
    /// Builds a read model of the session for the request. When no record exists it falls back to
    /// the latest checkpoint, and the request's workspace root wins over the record's.
    /// </summary>
    public async Task<SessionStateSnapshot> GetSnapshotAsync(
        AgentRequest request,
        CancellationToken cancellationToken = default)
    {
        var scopedSessionId = ResolveScopedSessionId(request);
        var context = !string.IsNullOrWhiteSpace(scopedSessionId)
            ? await _store.LoadAsync(scopedSessionId, cancellationToken)
            : null;
        var workspaceRoot = request.Context?.WorkspaceRoot ?? context?.WorkspaceRoot ?? string.Empty;
        var latestCheckpoint = TryLoadLatestCheckpoint(scopedSessionId, workspaceRoot, context?.LastCheckpointId);

        // With no record the snapshot comes entirely from the checkpoint, which may also be null.
        // The mode is reported as NewTask and the objective prefers the checkpoint's
        // ContinuationObjective over its OriginalObjective.
        if (context is null)
        {
            var awarenessSummary = BuildActionAwarenessSummary(latestCheckpoint);

            return new SessionStateSnapshot
            {
                SessionId = scopedSessionId ?? string.Empty,
                ContinuationMode = ContinuationMode.NewTask,
                ActiveObjective = latestCheckpoint?.ContinuationObjective ?? latestCheckpoint?.OriginalObjective,
                WorkItemId = latestCheckpoint?.ObjectiveId,
                ActionAwareness = awarenessSummary,
                LastActionFailureType = awarenessSummary?.LastFailureType,
                LastVerificationPassed = IsVerificationPassed(awarenessSummary?.LastVerificationStatus),
                CompletedChangeSummary = awarenessSummary?.CompletedChanges ?? Array.Empty<string>(),
                RemainingIssueSummary = awarenessSummary?.RemainingIssues ?? Array.Empty<string>()
            };
        }

        // Blank targets are skipped. Every artifact shares the record's active work item id,
        // UpdatedAtUtc and LastCheckpointId, because the record keeps no per-artifact data.
        var artifacts = context.ActiveArtifactTargets
            .Where(target => !string.IsNullOrWhiteSpace(target))
            .Select(target => new ArtifactLineageRecord
            {
                WorkItemId = context.ActiveWorkItemId,
                ArtifactPath = target,
                UpdatedAt = context.UpdatedAtUtc,
                SourceCheckpointId = context.LastCheckpointId
            })
            .ToArray();

        // The token budget depends on the request's mode and task type. A missing task type counts
        // as Review.
        var budget = _conversationBudgetResolver.Resolve(
            request.Mode,
            request.TaskType ?? TaskType.Review);

        // The record's own awareness data wins. The checkpoint is used only when the record has
        // neither an awareness state nor summary text.
        var awarenessBlock = BuildActionAwarenessSummary(context) ?? BuildActionAwarenessSummary(latestCheckpoint);

        // LastVerificationPassed is true when either the stored flag is set or the awareness
        // status equals "Passed", ignoring case. The lists fall back to the record's summaries
        // when there is no awareness block.
        return new SessionStateSnapshot
        {
            SessionId = context.SessionId,
            ActiveObjective = context.ActiveObjective,
            WorkItemId = context.ActiveWorkItemId,
            Artifacts = artifacts,
            ContinuationMode = context.ContinuationMode,
            ConversationBudgetTokens = budget,
            ActionAwareness = awarenessBlock,
            LastActionFailureType = awarenessBlock?.LastFailureType ?? context.LastActionFailureType,
            LastVerificationPassed = context.LastVerificationPassed || IsVerificationPassed(awarenessBlock?.LastVerificationStatus),
            CompletedChangeSummary = awarenessBlock?.CompletedChanges ?? context.CompletedChangeSummary.AsReadOnly(),
            RemainingIssueSummary = awarenessBlock?.RemainingIssues ?? context.RemainingIssueSummary.AsReadOnly(),
            RepositoryPlanSummary = context.RepositoryPlanSummary,
            CoveredArchitectureAreas = context.CoveredArchitectureAreas.AsReadOnly(),
            UnresolvedArchitectureAreas = context.UnresolvedArchitectureAreas.AsReadOnly(),
            ArchitectureCoverageEntries = null,
            RepositorySnapshotSummary = null
        };
    }

    /// <summary>
    /// Logs a warning and returns when no record exists. The active work item id is replaced
    /// without moving the old one to ParentWorkItemId. The root objective and artifact path apply
    /// only when they are non-blank.
    /// </summary>
    public async Task UpsertWorkItemAsync(
        AgentRequest request,
        WorkItemIdentity workItem,
        CancellationToken cancellationToken = default)
    {
        var scopedSessionId = ResolveScopedSessionId(request);
        if (string.IsNullOrWhiteSpace(scopedSessionId)) return;

        var existing = await _store.LoadAsync(scopedSessionId, cancellationToken);
        if (existing is null)
        {
            _logger.LogWarning(
                "Cannot upsert work item: session context not found. sessionId={SessionId} workItemId={WorkItemId}",
                scopedSessionId, workItem.WorkItemId);
            return;
        }

        existing.ActiveWorkItemId = workItem.WorkItemId;
        if (!string.IsNullOrWhiteSpace(workItem.RootObjective))
            existing.OriginalObjective = workItem.RootObjective;
        if (!string.IsNullOrWhiteSpace(workItem.ActiveArtifactPath))
            TrackArtifactTarget(existing.ActiveArtifactTargets, workItem.ActiveArtifactPath);
        existing.UpdatedAtUtc = DateTimeOffset.UtcNow;

        await _store.SaveAsync(existing, cancellationToken);
        _logger.LogInformation(
            "Upserted work item. sessionId={SessionId} workItemId={WorkItemId}",
            scopedSessionId, workItem.WorkItemId);
    }

    /// <summary>
    /// Only the artifact path is stored, deduplicated ignoring case. The artifact's other fields
    /// are used just in the log line.
    /// </summary>
    public async Task UpsertArtifactLineageAsync(
        AgentRequest request,
        ArtifactLineageRecord artifact,
        CancellationToken cancellationToken = default)
    {
        var scopedSessionId = ResolveScopedSessionId(request);
        if (string.IsNullOrWhiteSpace(scopedSessionId)) return;

        var existing = await _store.LoadAsync(scopedSessionId, cancellationToken);
        if (existing is null)
        {
            _logger.LogWarning(
                "Cannot upsert artifact lineage: session context not found. sessionId={SessionId} artifactPath={ArtifactPath}",
                scopedSessionId, artifact.ArtifactPath);
            return;
        }

        TrackArtifactTarget(existing.ActiveArtifactTargets, artifact.ArtifactPath);
        existing.UpdatedAtUtc = DateTimeOffset.UtcNow;

        await _store.SaveAsync(existing, cancellationToken);
        _logger.LogInformation(
            "Upserted artifact lineage. sessionId={SessionId} artifactPath={ArtifactPath} workItemId={WorkItemId}",
            scopedSessionId, artifact.ArtifactPath, artifact.WorkItemId);
    }

    /// <summary>
    /// Builds a snapshot for every stored session id. Ids whose record can no longer be loaded are
    /// skipped.
    /// </summary>
    public async Task<IReadOnlyList<SessionStateSnapshot>> ListSessionsAsync(
        string workspaceRoot,
        CancellationToken cancellationToken = default)
    {
        var sessionIds = await _store.ListSessionIdsAsync(cancellationToken);
        if (sessionIds.Count == 0) return Array.Empty<SessionStateSnapshot>();

        var snapshots = new List<SessionStateSnapshot>(sessionIds.Count);
        foreach (var scopedSessionId in sessionIds)
        {
            var context = await _store.LoadAsync(scopedSessionId, cancellationToken);
            if (context is null) continue;

            // Records without a LastCheckpointId date their artifacts at DateTimeOffset.MinValue,
            // which pushes them to the end of the sort below.
            var artifacts = context.ActiveArtifactTargets
                .Select(path => new ArtifactLineageRecord
                {
                    ArtifactPath = path,
                    WorkItemId = context.ActiveWorkItemId,
                    ContentHash = null,
                    UpdatedAt = context.LastCheckpointId is not null ? context.UpdatedAtUtc : DateTimeOffset.MinValue,
                    SourceCheckpointId = context.LastCheckpointId
                }).ToList();

            snapshots.Add(new SessionStateSnapshot
            {
                SessionId = context.SessionId,
                ActiveObjective = context.ActiveObjective,
                WorkItemId = context.ActiveWorkItemId,
                Artifacts = artifacts,
                ContinuationMode = context.ContinuationMode,
                ContextBudget = null
            });
        }

        // Sorts newest first by the latest artifact timestamp. A session with no artifacts scores
        // MinValue. LINQ ordering is stable, so ties keep the store's id order.
        return snapshots
            .OrderByDescending(s => s.Artifacts.Select(a => a.UpdatedAt).DefaultIfEmpty(DateTimeOffset.MinValue).Max())
            .ToList();
    }

    /// <summary>
    /// Returns up to 100 history entries, newest first, from three sources: runtime runs, durable
    /// tasks not already listed, and sessions that no run refers to.
    /// </summary>
    public async Task<IReadOnlyList<AgentRunHistoryEntry>> ListRunHistoryAsync(
        string workspaceRoot,
        CancellationToken cancellationToken = default)
    {
        // Get run state from runtime store, then the runs earlier workers left in the durable state store
        var runHistory = _runStateStore.ListRecent(maxEntries: 100).ToList();
        // A durable task is added only when no runtime run has the same task id (ignoring case)
        // and its loaded state carries a RunState, so runtime entries always win.
        foreach (var taskId in _stateStore is null ? [] : await _stateStore.ListTaskIdsAsync(cancellationToken))
        {
            if (!runHistory.Any(run => string.Equals(run.TaskId, taskId, StringComparison.OrdinalIgnoreCase))
                && (await _stateStore!.LoadAsync(taskId, cancellationToken))?.RunState is { } state)
                runHistory.Add(AgentRunStateStore.HistoryEntry(state));
        }

        // Get session context records to enrich run entries with objective data
        var sessionIds = await _store.ListSessionIdsAsync(cancellationToken);
        // A run's conversation id, scoped to the workspace as session ids are, is matched ignoring case.
        var sessionMap = new Dictionary<string, SessionContextRecord>(StringComparer.OrdinalIgnoreCase);
        // Loads every session record once into a map keyed by scoped id, so each run below needs
        // only a dictionary lookup.
        foreach (var scopedSessionId in sessionIds)
        {
            var context = await _store.LoadAsync(scopedSessionId, cancellationToken);
            if (context is not null)
                sessionMap[scopedSessionId] = context;
        }

        // A run without a conversation runs under its own task id as its session.
        static string? SessionOf(AgentRunHistoryEntry run) => string.IsNullOrWhiteSpace(run.ConversationId) ? run.TaskId : run.ConversationId;

        // Merge: prefer session context objective/WorkItemId over run state when available
        var enriched = new List<AgentRunHistoryEntry>(runHistory.Count);
        foreach (var entry in runHistory)
        {
            SessionContextRecord? context = null;
            // Scopes the run's session key with the given workspace root before the lookup. For
            // example, a run with no conversation id and task id "t1" is matched against the
            // scoped key for "t1".
            if (!string.IsNullOrWhiteSpace(SessionOf(entry))
                && sessionMap.TryGetValue(_sessionKeyResolver.Resolve(SessionOf(entry), workspaceRoot)!, out var ctx))
            {
                context = ctx;
            }

            // Rebuilds the entry instead of changing it. The objective and work item id come from
            // the matched record only when they are non-blank; all other fields are copied from
            // the run.
            enriched.Add(new AgentRunHistoryEntry
            {
                TaskId = entry.TaskId,
                RunId = entry.RunId,
                ConversationId = entry.ConversationId,
                Objective = string.IsNullOrWhiteSpace(context?.ActiveObjective) ? entry.Objective : context.ActiveObjective,
                WorkItemId = string.IsNullOrWhiteSpace(context?.ActiveWorkItemId) ? entry.WorkItemId : context.ActiveWorkItemId,
                Stage = entry.Stage,
                StatusMessage = entry.StatusMessage,
                IsRunning = entry.IsRunning,
                IsCompleted = entry.IsCompleted,
                IsFailed = entry.IsFailed,
                LastUpdatedUtc = entry.LastUpdatedUtc,
                StartedAtUtc = entry.StartedAtUtc,
                CheckpointCount = entry.CheckpointCount,
                CommandCount = entry.CommandCount,
                LatestCheckpointId = entry.LatestCheckpointId
            });
        }

        // Also include session-only records (no run state)
        foreach (var (scopedSessionId, context) in sessionMap)
        {
            // Skips a session already represented by some run, using the same key resolution as
            // the lookup above, so no session appears twice.
            if (enriched.Any(e => !string.IsNullOrWhiteSpace(SessionOf(e))
                    && string.Equals(_sessionKeyResolver.Resolve(SessionOf(e), workspaceRoot), scopedSessionId, StringComparison.OrdinalIgnoreCase)))
                continue;

            // Session-only entries have an empty TaskId, use the scoped id as ConversationId,
            // report as completed, and carry zero checkpoint and command counts.
            enriched.Add(new AgentRunHistoryEntry
            {
                TaskId = string.Empty,
                ConversationId = scopedSessionId,
                Objective = context.ActiveObjective,
                WorkItemId = context.ActiveWorkItemId,
                Stage = "Session",
                StatusMessage = context.ActiveObjective,
                IsRunning = false,
                IsCompleted = true,
                IsFailed = false,
                LastUpdatedUtc = context.UpdatedAtUtc,
                CheckpointCount = 0,
                CommandCount = 0,
                LatestCheckpointId = context.LastCheckpointId
            });
        }

        // Sort by most recent first
        return enriched.OrderByDescending(h => h.LastUpdatedUtc).Take(100).ToArray();
    }

    /// <summary>
    /// Every request-based method goes through this helper, so all of them use the same scoped key
    /// for a given session id and workspace root.
    /// </summary>
    private string? ResolveScopedSessionId(AgentRequest request) =>
        _sessionKeyResolver.Resolve(request.SessionId, request.Context?.WorkspaceRoot);

    /// <summary>
    /// A blank input keeps the current objective. NewTask, NarrowedContinuation and BranchFromPrior
    /// take the input, and any other mode keeps the current objective. For example, objective "Fix
    /// A" with lineage ["Fix A"] and a NewTask input "Fix B" returns "Fix B" and makes the lineage
    /// ["Fix A","Fix B"].
    /// </summary>
    private static string BuildActiveObjective(
        AgentRequest request,
        SessionContextRecord existing,
        ContinuationMode mode)
    {
        var normalized = !string.IsNullOrWhiteSpace(request.Input)
            ? request.Input!
            : request.OriginalInput ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
            return existing.ActiveObjective;

        var candidate = mode switch
        {
            ContinuationMode.NewTask => normalized,
            ContinuationMode.NarrowedContinuation => normalized,
            ContinuationMode.BranchFromPrior => normalized,
            _ => existing.ActiveObjective
        };

        if (string.IsNullOrWhiteSpace(candidate))
            candidate = existing.ActiveObjective;

        // The lineage grows only with an objective that differs from the current one and is not
        // already listed, both compared ignoring case, so resending "fix b" adds nothing.
        if (!string.Equals(candidate, existing.ActiveObjective, StringComparison.OrdinalIgnoreCase) &&
            !existing.ObjectiveLineage.Contains(candidate, StringComparer.OrdinalIgnoreCase))
        {
            existing.ObjectiveLineage.Add(candidate);
        }

        return candidate;
    }

    /// <summary>
    /// Leaves any existing id untouched, even when the request asks for another one; that change is
    /// handled by rotation.
    /// </summary>
    private static void EnsureWorkItemIdentity(
        SessionContextRecord existing,
        string? requestedWorkItemId)
    {
        if (!string.IsNullOrWhiteSpace(existing.ActiveWorkItemId))
        {
            return;
        }

        existing.ActiveWorkItemId = requestedWorkItemId ?? CreateWorkItemId();
    }

    /// <summary>
    /// Rotates on NewTask or BranchFromPrior, or in any mode when a different work item id is
    /// requested. For example, current "wi_1" with a requested "wi_2" in another mode becomes
    /// "wi_2" with parent "wi_1". NewTask with a requested id equal to the current one gets a
    /// freshly generated id.
    /// </summary>
    private static void RotateWorkItemIfNeeded(
        SessionContextRecord existing,
        string? requestedWorkItemId,
        ContinuationMode mode,
        string input)
    {
        var currentWorkItemId = NormalizeWorkItemId(existing.ActiveWorkItemId);
        var shouldRotate = mode is ContinuationMode.NewTask or ContinuationMode.BranchFromPrior;
        if (!shouldRotate &&
            !string.IsNullOrWhiteSpace(requestedWorkItemId) &&
            !string.Equals(currentWorkItemId, requestedWorkItemId, StringComparison.OrdinalIgnoreCase))
        {
            shouldRotate = true;
        }

        if (!shouldRotate)
        {
            return;
        }

        var nextWorkItemId = !string.IsNullOrWhiteSpace(requestedWorkItemId) &&
            !string.Equals(currentWorkItemId, requestedWorkItemId, StringComparison.OrdinalIgnoreCase)
            ? requestedWorkItemId
            : CreateWorkItemId();

        // The parent is recorded only when the old id was non-blank and actually differs from the
        // new one.
        if (!string.IsNullOrWhiteSpace(currentWorkItemId) &&
            !string.Equals(currentWorkItemId, nextWorkItemId, StringComparison.OrdinalIgnoreCase))
        {
            existing.ParentWorkItemId = currentWorkItemId;
        }

        existing.ActiveWorkItemId = nextWorkItemId;

        // NewTask resets to the "main" branch and clears the artifact targets. BranchFromPrior
        // moves the current branch to ParentBranchId and generates a new branch id. A rotation
        // caused only by a mismatched id keeps the branch and the targets.
        if (mode == ContinuationMode.NewTask)
        {
            existing.BranchId = "main";
            existing.ParentBranchId = null;
            existing.ActiveArtifactTargets.Clear();
        }
        else if (mode == ContinuationMode.BranchFromPrior)
        {
            existing.ParentBranchId = existing.BranchId;
            existing.BranchId = CreateBranchId();
        }

        // Rotation also resets OriginalObjective to the input, unless the input is blank.
        if (!string.IsNullOrWhiteSpace(input))
        {
            existing.OriginalObjective = input;
        }
    }

    /// <summary>
    /// Adds the path only when it is non-blank and not already present, ignoring case. The first
    /// spelling seen is the one kept.
    /// </summary>
    private static void TrackArtifactTarget(List<string> activeArtifactTargets, string? targetPath)
    {
        if (string.IsNullOrWhiteSpace(targetPath) ||
            activeArtifactTargets.Contains(targetPath, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        activeArtifactTargets.Add(targetPath);
    }

    private static string? NormalizeWorkItemId(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The "N" format writes the GUID as 32 hex digits without hyphens, giving "wi_" plus 32
    /// characters.
    /// </summary>
    private static string CreateWorkItemId() => $"wi_{Guid.NewGuid():N}";

    private static string CreateBranchId() => $"branch_{Guid.NewGuid():N}";

    /// <summary>
    /// Shortens text for log lines. A 100-character value with a maximum of 80 becomes its first 80
    /// characters plus "...", 83 in all. Blank or short values come back unchanged.
    /// </summary>
    private static string? Truncate(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length <= maxLength)
            return value;
        return value[..maxLength] + "...";
    }

    /// <summary>
    /// Overwrites every compression field with the given values, nulls included, so callers must
    /// pass the full current state. A missing record is logged and ignored.
    /// </summary>
    public async Task UpdateCompressionStateAsync(
        string scopedSessionId,
        string? latestKnowledgeCheckpointId,
        string? latestArchiveId,
        string compressionState,
        int archivedObservationCount,
        int distilledFindingCount,
        string? activeFrontierSummary,
        CancellationToken cancellationToken = default)
    {
        var existing = await _store.LoadAsync(scopedSessionId, cancellationToken);
        if (existing is null)
        {
            _logger.LogWarning(
                "Cannot update compression state for session {SessionId}: context not found",
                scopedSessionId);
            return;
        }

        existing.LatestKnowledgeCheckpointId = latestKnowledgeCheckpointId;
        existing.LatestArchiveId = latestArchiveId;
        existing.CompressionState = compressionState;
        existing.ArchivedObservationCount = archivedObservationCount;
        existing.DistilledFindingCount = distilledFindingCount;
        existing.ActiveFrontierSummary = activeFrontierSummary;
        existing.UpdatedAtUtc = DateTimeOffset.UtcNow;

        await _store.SaveAsync(existing, cancellationToken);

        _logger.LogInformation(
            "Updated compression state for session {SessionId}: state={CompressionState} archiveId={ArchiveId} checkpointId={CheckpointId} archivedObs={ArchivedObs} distilledFindings={DistilledFindings}",
            scopedSessionId,
            compressionState,
            latestArchiveId ?? "<none>",
            latestKnowledgeCheckpointId ?? "<none>",
            archivedObservationCount,
            distilledFindingCount);
    }

    /// <summary>
    /// Replaces all action-awareness fields at once, including LastVerificationPassed.
    /// UpdateAfterCompletionAsync, by contrast, derives the summary text itself and leaves that
    /// flag alone.
    /// </summary>
    public async Task UpdateActionAwarenessAsync(
        string scopedSessionId,
        AgentActionAwarenessState? awarenessState,
        string awarenessSummary,
        string? lastActionFailureType,
        bool lastVerificationPassed,
        IReadOnlyList<string> completedChanges,
        IReadOnlyList<string> remainingIssues,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(scopedSessionId))
            return;

        var existing = await _store.LoadAsync(scopedSessionId, cancellationToken);
        if (existing is null)
        {
            _logger.LogWarning(
                "Cannot update action-awareness for session {SessionId}: context not found",
                scopedSessionId);
            return;
        }

        existing.ActionAwarenessState = awarenessState;
        existing.ActionAwarenessSummary = awarenessSummary;
        existing.LastActionFailureType = lastActionFailureType;
        existing.LastVerificationPassed = lastVerificationPassed;
        existing.CompletedChangeSummary = completedChanges.ToList();
        existing.RemainingIssueSummary = remainingIssues.ToList();
        existing.UpdatedAtUtc = DateTimeOffset.UtcNow;

        await _store.SaveAsync(existing, cancellationToken);

        _logger.LogInformation(
            "Updated action-awareness state for session {SessionId}: summary={Summary} failureType={FailureType} verificationPassed={VerificationPassed} completed={CompletedCount} remaining={RemainingCount}",
            scopedSessionId,
            awarenessSummary,
            lastActionFailureType ?? "<none>",
            lastVerificationPassed,
            completedChanges.Count,
            remainingIssues.Count);
    }

    /// <summary>
    /// Returns null unless the record exists and has a knowledge checkpoint id, the record has a
    /// workspace root, and that checkpoint can be loaded.
    /// </summary>
    public async Task<DistilledKnowledgeState?> GetLatestKnowledgeStateAsync(
        string scopedSessionId,
        CancellationToken cancellationToken = default)
    {
        var existing = await _store.LoadAsync(scopedSessionId, cancellationToken);
        if (existing is null || string.IsNullOrWhiteSpace(existing.LatestKnowledgeCheckpointId))
            return null;

        // Load the knowledge checkpoint to get the distilled knowledge state
        var workspaceRoot = existing.WorkspaceRoot;
        if (string.IsNullOrWhiteSpace(workspaceRoot))
            return null;

        var checkpoint = _checkpointStore.TryGetById(scopedSessionId, workspaceRoot, existing.LatestKnowledgeCheckpointId);
        // Checkpoints with SchemaVersion below 3 give null instead of their DistilledKnowledge.
        if (checkpoint is null || checkpoint.SchemaVersion < 3)
            return null;

        return checkpoint.DistilledKnowledge;
    }

    /// <summary>
    /// Returns null without a scoped id or workspace root. Otherwise it tries the given checkpoint
    /// id, then the latest resumable checkpoint, then the latest checkpoint of any kind.
    /// </summary>
    private InvestigationCheckpointRecord? TryLoadLatestCheckpoint(
        string? scopedSessionId,
        string workspaceRoot,
        string? checkpointId = null)
    {
        if (string.IsNullOrWhiteSpace(scopedSessionId) || string.IsNullOrWhiteSpace(workspaceRoot))
            return null;

        if (!string.IsNullOrWhiteSpace(checkpointId))
        {
            var loadedCheckpoint = _checkpointStore.TryGetById(scopedSessionId, workspaceRoot, checkpointId);
            if (loadedCheckpoint is not null)
                return loadedCheckpoint;
        }

        return
            _checkpointStore.TryGetLatestResumable(scopedSessionId, workspaceRoot) ??
            _checkpointStore.TryGetLatest(scopedSessionId, workspaceRoot);
    }

    /// <summary>
    /// Copies awareness data from the checkpoint only when the record has none and the checkpoint
    /// has some, so a record's own data is never overwritten.
    /// </summary>
    private static void HydrateActionAwarenessFromCheckpointIfMissing(
        SessionContextRecord context,
        InvestigationCheckpointRecord? checkpoint)
    {
        if (HasActionAwareness(context) || !HasActionAwareness(checkpoint))
            return;

        var summary = BuildActionAwarenessSummary(checkpoint!);
        var state = checkpoint!.ActionAwarenessState;

        context.ActionAwarenessState = state;
        context.ActionAwarenessSummary = summary?.SummaryText ?? string.Empty;
        // Precedence is the built summary, then the raw state, then an empty string. The
        // verification flag is set when either source reports Passed.
        context.LastActionFailureType = summary?.LastFailureType ?? state?.LastFailureType ?? string.Empty;
        context.LastVerificationPassed = IsVerificationPassed(summary?.LastVerificationStatus) ||
            state?.LastVerificationStatus == AgentVerificationStatus.Passed;
        // Drops blank entries and duplicates (ignoring case), keeping the first occurrence of
        // each.
        context.CompletedChangeSummary = (summary?.CompletedChanges ?? state?.CompletedChanges ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        context.RemainingIssueSummary = (summary?.RemainingIssues ?? state?.RemainingIssues ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Links the record to the checkpoint it was filled from, but only when it has no
        // checkpoint link yet.
        if (string.IsNullOrWhiteSpace(context.LastCheckpointId))
        {
            context.LastCheckpointId = checkpoint.CheckpointId;
        }
    }

    /// <summary>
    /// Any one of five signals counts as having awareness data. A record whose only signal is
    /// LastVerificationPassed set to true counts as having none.
    /// </summary>
    private static bool HasActionAwareness(SessionContextRecord? context)
        => context?.ActionAwarenessState is not null ||
           !string.IsNullOrWhiteSpace(context?.ActionAwarenessSummary) ||
           context?.CompletedChangeSummary.Count > 0 ||
           context?.RemainingIssueSummary.Count > 0 ||
           !string.IsNullOrWhiteSpace(context?.LastActionFailureType);

    /// <summary>
    /// A checkpoint has awareness data when it holds either a state or a saved summary.
    /// </summary>
    private static bool HasActionAwareness(InvestigationCheckpointRecord? checkpoint)
        => checkpoint?.ActionAwarenessState is not null || checkpoint?.ActionAwarenessSummary is not null;

    /// <summary>
    /// Returns null when the record has neither a state nor summary text. State fields win over the
    /// record's stored fields, and SummaryText always comes from the record.
    /// </summary>
    private static AgentActionAwarenessSummary? BuildActionAwarenessSummary(SessionContextRecord context)
    {
        var state = context.ActionAwarenessState;
        if (state is null && string.IsNullOrWhiteSpace(context.ActionAwarenessSummary))
            return null;

        return new AgentActionAwarenessSummary
        {
            LastAction = state?.LastActionType.ToString() ?? "Unknown",
            LastActionStatus = state?.LastActionStatus.ToString() ?? "Unknown",
            LastFailureType = state?.LastFailureType ?? context.LastActionFailureType,
            LastVerificationStatus = state?.LastVerificationStatus?.ToString(),
            CompletedChanges = state?.CompletedChanges ?? context.CompletedChangeSummary.AsReadOnly(),
            RemainingIssues = state?.RemainingIssues ?? context.RemainingIssueSummary.AsReadOnly(),
            RecoverableFailures = state?.RecoverableFailures ?? Array.Empty<string>(),
            ObjectiveConfidence = state?.ObjectiveConfidence,
            SummaryText = context.ActionAwarenessSummary,
            UpdatedAtUtc = state?.UpdatedAtUtc ?? context.UpdatedAtUtc
        };
    }

    /// <summary>
    /// Prefers the live state over the saved summary for each field. The timestamp falls back to
    /// the checkpoint's SavedAtUtc when both are missing.
    /// </summary>
    private static AgentActionAwarenessSummary? BuildActionAwarenessSummary(InvestigationCheckpointRecord? checkpoint)
    {
        if (!HasActionAwareness(checkpoint))
            return null;

        var state = checkpoint!.ActionAwarenessState;
        var summary = checkpoint.ActionAwarenessSummary;

        return new AgentActionAwarenessSummary
        {
            LastAction = state?.LastActionType.ToString() ?? summary?.LastAction ?? "Unknown",
            LastActionStatus = state?.LastActionStatus.ToString() ?? summary?.LastActionStatus ?? "Unknown",
            LastFailureType = state?.LastFailureType ?? summary?.LastFailureType,
            LastVerificationStatus = state?.LastVerificationStatus?.ToString() ?? summary?.LastVerificationStatus,
            CompletedChanges = state?.CompletedChanges ?? summary?.CompletedChanges ?? Array.Empty<string>(),
            RemainingIssues = state?.RemainingIssues ?? summary?.RemainingIssues ?? Array.Empty<string>(),
            RecoverableFailures = state?.RecoverableFailures ?? summary?.RecoverableFailures ?? Array.Empty<string>(),
            ObjectiveConfidence = state?.ObjectiveConfidence ?? summary?.ObjectiveConfidence,
            SummaryText = summary?.SummaryText ?? string.Empty,
            UpdatedAtUtc = state?.UpdatedAtUtc ?? summary?.UpdatedAtUtc ?? checkpoint.SavedAtUtc
        };
    }

    /// <summary>
    /// Compares against the string form of AgentVerificationStatus.Passed, ignoring case. A null
    /// status gives false.
    /// </summary>
    private static bool IsVerificationPassed(string? status)
        => string.Equals(status, AgentVerificationStatus.Passed.ToString(), StringComparison.OrdinalIgnoreCase);
}
