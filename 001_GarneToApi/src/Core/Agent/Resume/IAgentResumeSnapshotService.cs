using GarneTo.Api.Core.Agent.Session;

namespace GarneTo.Api.Core.Agent.Resume;

/// <summary>
/// Builds resume snapshots from the current runtime state for persistence.
/// </summary>
public interface IAgentResumeSnapshotService
{
    /// <summary>
    /// Null when there is no runtime state to snapshot for the task.
    /// </summary>
    Task<AgentResumeSnapshot?> BuildAsync(string taskId, string sessionId, string workspaceRoot, CancellationToken cancellationToken = default);
}

/// <summary>
/// Records durable approval decisions against a task for resume continuity.
/// </summary>
public interface IApprovalDurabilityStore
{
    /// <summary>
    /// Stores the decision with its patches so a resumed task can replay what was approved.
    /// </summary>
    void RecordDecision(string taskId, string? approvalId, string decision, IReadOnlyList<GarneTo.Api.Contracts.Models.PendingApprovalPatch> patches, string? message = null);

    /// <summary>
    /// Every decision recorded for the task.
    /// </summary>
    IReadOnlyList<DurableApprovalRecord> GetRecords(string? taskId);
}
