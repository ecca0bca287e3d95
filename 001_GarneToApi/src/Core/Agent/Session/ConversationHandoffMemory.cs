namespace GarneTo.Api.Core.Agent.Session;

/// <summary>What a conversation hands to the one that continues it after a rollover.</summary>
public sealed class ConversationHandoffMemory
{
    /// <summary>
    /// A new id for each memory, even when the same two conversations hand off again.
    /// </summary>
    public string MemoryId { get; init; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// The conversation being rolled over; TargetConversationId is the one that picks up the work.
    /// </summary>
    public string SourceConversationId { get; init; } = string.Empty;
    public string TargetConversationId { get; init; } = string.Empty;
    public string WorkspaceIdentity { get; init; } = string.Empty;
    public string ActiveObjective { get; init; } = string.Empty;
    public string OriginalObjective { get; init; } = string.Empty;
    public IReadOnlyList<string> CompletedWork { get; init; } = [];
    public IReadOnlyList<string> PendingWork { get; init; } = [];
    public IReadOnlyList<string> Decisions { get; init; } = [];
    public IReadOnlyList<string> Constraints { get; init; } = [];
    public IReadOnlyList<string> RelevantFiles { get; init; } = [];
    public IReadOnlyList<string> UnresolvedIssues { get; init; } = [];
    public IReadOnlyList<string> VerificationState { get; init; } = [];
    /// <summary>
    /// Null when no checkpoint was recorded before the rollover.
    /// </summary>
    public string? LastCheckpointId { get; init; }
    public string NextRecommendedAction { get; init; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
