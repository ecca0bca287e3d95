/*
 * Holds the mutable per-session agent state. This covers the current and original objective with
 * its work item and branch, conversation token counts and compaction markers, verification and
 * action-awareness results, architecture coverage lists, and links to parent or child
 * conversations for handoff. Apart from the derived HasActiveObjective, the class has no logic, so
 * callers must keep related fields consistent with one another.
 */
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Contracts.Models;
namespace GarneTo.Api.Core.Agent.Session;

public sealed class SessionContextRecord
{
    /// <summary>
    /// SessionId, WorkspaceRoot and CreatedAtUtc are init-only, so they stay fixed once the record
    /// is built. Every other member can be reassigned.
    /// </summary>
    public string SessionId { get; init; } = string.Empty;

    public string WorkspaceRoot { get; init; } = string.Empty;

    public string? ParentWorkItemId { get; set; }

    public string? ParentBranchId { get; set; }

    public string ActiveObjective { get; set; } = string.Empty;

    public string OriginalObjective { get; set; } = string.Empty;

    public string ActiveWorkItemId { get; set; } = string.Empty;

    /// <summary>
    /// An objective made only of whitespace counts as none, so setting ActiveObjective to spaces
    /// reads as having no active objective.
    /// </summary>
    public bool HasActiveObjective => !string.IsNullOrWhiteSpace(ActiveObjective);

    /// <summary>
    /// New records start on main, and ParentBranchId stays null until it is set.
    /// </summary>
    public string BranchId { get; set; } = "main";

    public List<string> ObjectiveLineage { get; set; } = new();

    public List<string> ActiveArtifactTargets { get; set; } = new();

    public string UnresolvedWorkSummary { get; set; } = string.Empty;

    public string KeyFindingsSummary { get; set; } = string.Empty;

    public List<string> LastResolvedFiles { get; set; } = new();

    /// <summary>
    /// Like CreatedAtUtc, this is set at construction, and nothing in this class refreshes it when
    /// other members change.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public ContinuationMode ContinuationMode { get; set; }

    public TaskType? LastTaskType { get; set; }

    /// <summary>
    /// Both this field and ConversationCompactionState start as the string none, rather than null
    /// or empty.
    /// </summary>
    public string CompressionState { get; set; } = "none";

    public string? LastCheckpointId { get; set; }

    public string? LatestKnowledgeCheckpointId { get; set; }

    public string? LatestArchiveId { get; set; }

    public int ArchivedObservationCount { get; set; }

    public int DistilledFindingCount { get; set; }

    public string ActiveFrontierSummary { get; set; } = string.Empty;

    public int ConversationMaximumTokens { get; set; }

    public int ConversationRawTokens { get; set; }

    public int ConversationDistilledTokens { get; set; }

    public int ConversationRetainedTokens { get; set; }

    public int ConversationCompactionCount { get; set; }

    public DateTimeOffset? ConversationLastCompactedAtUtc { get; set; }

    public string ConversationCompactionState { get; set; } = "none";

    public string? ConversationArchiveId { get; set; }

    public long ConversationContextVersion { get; set; }

    public string ConversationMemorySummary { get; set; } = string.Empty;

    /// <summary>
    /// Declared nullable but initialized to an empty string, so a fresh record yields empty text
    /// here and in LastActionFailureType, not null.
    /// </summary>
    public string? ActionAwarenessSummary { get; set; } = string.Empty;

    public string? LastActionFailureType { get; set; } = string.Empty;

    public bool LastVerificationPassed { get; set; }

    public List<string> CompletedChangeSummary { get; set; } = new();

    public List<string> RemainingIssueSummary { get; set; } = new();

    public string RepositoryPlanSummary { get; set; } = string.Empty;

    public List<string> CoveredArchitectureAreas { get; set; } = new();

    public List<string> UnresolvedArchitectureAreas { get; set; } = new();

    public string ArchitectureCoverageSummary { get; set; } = string.Empty;

    public bool NewThreadRecommended { get; set; }

    public string? ParentConversationId { get; set; }

    public string? ChildConversationId { get; set; }

    public string? HandoffMemoryId { get; set; }

    public string? ContinuationReason { get; set; }

    public ConversationHandoffMemory? HandoffMemory { get; set; }

    public AgentActionAwarenessState? ActionAwarenessState { get; set; }
}
