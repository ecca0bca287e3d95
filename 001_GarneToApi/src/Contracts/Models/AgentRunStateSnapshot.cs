/*
 * Holds a JSON-serializable, point-in-time view of one agent run: its identifiers, current stage,
 * status flags, last message and timestamp, and the latest events, commands, checkpoints, action
 * results and verification results. Every property is settable and mapped to an explicit camelCase
 * JSON name, so renaming a C# property leaves the wire format unchanged. The lists start as empty
 * arrays, so an unfilled snapshot serializes them as [] rather than null.
 */
using System.Text.Json.Serialization;
using GarneTo.Api.Core.Agent.ActionAwareness;

namespace GarneTo.Api.Contracts.Models;

public sealed class AgentRunStateSnapshot
{
    [JsonPropertyName("runId")]
    public string RunId { get; set; }

    [JsonPropertyName("conversationId")]
    public string ConversationId { get; set; }

    [JsonPropertyName("currentStage")]
    public AgentStage CurrentStage { get; set; }

    /// <summary>
    /// The four state flags are separate properties; nothing in this class keeps them consistent
    /// with each other or with CurrentStage.
    /// </summary>
    [JsonPropertyName("isRunning")]
    public bool IsRunning { get; set; }

    [JsonPropertyName("isWaitingForApproval")]
    public bool IsWaitingForApproval { get; set; }

    [JsonPropertyName("isCompleted")]
    public bool IsCompleted { get; set; }

    [JsonPropertyName("isFailed")]
    public bool IsFailed { get; set; }

    /// <summary>
    /// Nullable, yet it defaults to an empty string, so an unset task id serializes as "" and only
    /// an explicit null assignment yields null.
    /// </summary>
    [JsonPropertyName("taskId")]
    public string? TaskId { get; set; } = string.Empty;

    [JsonPropertyName("lastStatusMessage")]
    public string LastStatusMessage { get; set; } = string.Empty;

    /// <summary>
    /// Set once, when the snapshot object is constructed; it does not advance unless a caller
    /// assigns it again.
    /// </summary>
    [JsonPropertyName("lastUpdatedUtc")]
    public DateTimeOffset LastUpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("recentEvents")]
    public IReadOnlyList<AgentStatusEvent> RecentEvents { get; set; } = Array.Empty<AgentStatusEvent>();

    [JsonPropertyName("recentCommands")]
    public IReadOnlyList<AgentCommandExecutionEvent> RecentCommands { get; set; } = Array.Empty<AgentCommandExecutionEvent>();

    [JsonPropertyName("recentCheckpoints")]
    public IReadOnlyList<AgentCheckpointSummary> RecentCheckpoints { get; set; } = Array.Empty<AgentCheckpointSummary>();

    /// <summary>
    /// Unlike the lists, this has no empty default and stays null until a summary is attached.
    /// </summary>
    [JsonPropertyName("actionAwareness")]
    public AgentActionAwarenessSummary? ActionAwareness { get; set; }

    [JsonPropertyName("recentActionResults")]
    public IReadOnlyList<AgentActionExecutionResult> RecentActionResults { get; set; } = Array.Empty<AgentActionExecutionResult>();

    [JsonPropertyName("recentVerificationResults")]
    public IReadOnlyList<AgentVerificationResult> RecentVerificationResults { get; set; } = Array.Empty<AgentVerificationResult>();

}
