/*
 * Manages session context records keyed by scoped session id. Records are fetched or initialised
 * from an agent request, and initialising also takes the resolved continuation mode. Later calls
 * update a record after completion, with compression state and with action awareness. Others
 * branch or delete a record, or list sessions and run history per workspace. ISessionContextStore
 * alongside saves, loads, deletes and lists the same records.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core.Agent.Compression;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Session;

public interface ISessionContextEngine
{
    Task<SessionContextRecord> GetContextAsync(GarneTo.Api.Contracts.AgentRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Looks a context up by its scoped session id directly; the result may be null.
    /// </summary>
    Task<SessionContextRecord?> GetContextBySessionIdAsync(string scopedSessionId, CancellationToken cancellationToken = default);
    Task<SessionContextRecord> InitializeOrUpdateAsync(GarneTo.Api.Contracts.AgentRequest request, ContinuationMode mode, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes summaries of unresolved work and key findings, an optional checkpoint id and task
    /// type, and the resolved files. The awareness state comes after the cancellation token.
    /// </summary>
    Task UpdateAfterCompletionAsync(string scopedSessionId, string? checkpointId, string unresolvedWorkSummary, string keyFindingsSummary, TaskType? taskType, IReadOnlyList<string> resolvedFiles, CancellationToken cancellationToken = default, AgentActionAwarenessState? actionAwareness = null);
    /// <summary>
    /// Creates a record under a new branch id and objective, starting from a source session's
    /// scoped id.
    /// </summary>
    Task<SessionContextRecord> CreateBranchAsync(string sourceScopedSessionId, string newBranchId, string newObjective, CancellationToken cancellationToken = default);
    Task DeleteContextAsync(string scopedSessionId, CancellationToken cancellationToken = default);
    Task<SessionStateSnapshot?> GetSnapshotAsync(GarneTo.Api.Contracts.AgentRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SessionStateSnapshot>> ListSessionsAsync(string workspaceRoot, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AgentRunHistoryEntry>> ListRunHistoryAsync(string workspaceRoot, CancellationToken cancellationToken = default);
    /// <summary>
    /// Work items and artifact lineage are both upserted against the session of the given request.
    /// </summary>
    Task UpsertWorkItemAsync(GarneTo.Api.Contracts.AgentRequest request, WorkItemIdentity workItem, CancellationToken cancellationToken = default);
    Task UpsertArtifactLineageAsync(GarneTo.Api.Contracts.AgentRequest request, ArtifactLineageRecord artifact, CancellationToken cancellationToken = default);

    /// <summary>
    /// Records compression progress: nullable ids for the latest knowledge checkpoint and archive,
    /// a nullable state, counts of archived observations and distilled findings, and an optional
    /// frontier summary.
    /// </summary>
    Task UpdateCompressionStateAsync(
        string scopedSessionId,
        string? latestKnowledgeCheckpointId,
        string? latestArchiveId,
        string? compressionState,
        int archivedObservationCount,
        int distilledFindingCount,
        string? activeFrontierSummary,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the latest distilled knowledge state for a scoped session, or null.
    /// </summary>
    Task<DistilledKnowledgeState?> GetLatestKnowledgeStateAsync(string scopedSessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the awareness state with its summary, the last failure type, whether the last
    /// verification passed, and the completed changes and remaining issues.
    /// </summary>
    Task UpdateActionAwarenessAsync(
        string scopedSessionId,
        AgentActionAwarenessState awarenessState,
        string? awarenessSummary,
        string? lastActionFailureType,
        bool lastVerificationPassed,
        IReadOnlyList<string> completedChanges,
        IReadOnlyList<string> remainingIssues,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// LoadAsync may return null for a scoped session id that has no saved record.
/// </summary>
public interface ISessionContextStore
{
    Task SaveAsync(SessionContextRecord record, CancellationToken cancellationToken = default);
    Task<SessionContextRecord?> LoadAsync(string scopedSessionId, CancellationToken cancellationToken = default);
    Task DeleteAsync(string scopedSessionId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> ListSessionIdsAsync(CancellationToken cancellationToken = default);
}
