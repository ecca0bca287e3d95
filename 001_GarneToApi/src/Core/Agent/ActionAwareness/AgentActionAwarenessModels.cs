/*
 * Data shapes for action awareness: one executed action, one verification verdict, an accumulated
 * awareness state and a flattened summary of it. Every serialized property has an explicit
 * camelCase JSON name, so the wire format does not depend on serializer naming settings. The types
 * hold only data and carry no behavior. Collections default to empty arrays and metadata to empty
 * case-insensitive dictionaries, so a freshly constructed instance has no null lists. Timestamps
 * default to the moment each object is constructed.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Core.Agent.ActionAwareness;

/// <summary>
/// Record of one action after it ran: its type, tool, status, optional failure type and the files
/// it touched.
/// </summary>
public sealed class AgentActionExecutionResult
{
    [JsonPropertyName("actionId")]
    public string ActionId { get; set; } = string.Empty;

    [JsonPropertyName("taskId")]
    public string TaskId { get; set; } = string.Empty;

    [JsonPropertyName("actionType")]
    public AgentActionType ActionType { get; set; }

    [JsonPropertyName("toolName")]
    public string ToolName { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public AgentActionStatus Status { get; set; }

    [JsonPropertyName("failureType")]
    public string? FailureType { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("targetPath")]
    public string? TargetPath { get; set; }

    [JsonPropertyName("changedFiles")]
    public IReadOnlyList<string> ChangedFiles { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Keys compare case-insensitively, so "Foo" and "foo" address the same entry.
    /// </summary>
    [JsonPropertyName("metadata")]
    public Dictionary<string, string> Metadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Defaults to construction time, so a deserialized value without this field keeps the time of
    /// deserialization.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Produced by the verification engine. Confidence ranges from 0.0 for skipped or failed execution
/// up to 1.0 for a pass.
/// </summary>
public sealed class AgentVerificationResult
{
    [JsonPropertyName("verificationId")]
    public string VerificationId { get; set; } = string.Empty;

    [JsonPropertyName("taskId")]
    public string TaskId { get; set; } = string.Empty;

    [JsonPropertyName("actionId")]
    public string? ActionId { get; set; }

    /// <summary>
    /// One of the levels set by the engine: Execution, Structural, Compilation, Behavior or
    /// Objective.
    /// </summary>
    [JsonPropertyName("level")]
    public AgentVerificationLevel Level { get; set; }

    [JsonPropertyName("status")]
    public AgentVerificationStatus Status { get; set; }

    [JsonPropertyName("failureType")]
    public string? FailureType { get; set; }

    [JsonPropertyName("evidence")]
    public string Evidence { get; set; } = string.Empty;

    [JsonPropertyName("confidence")]
    public double Confidence { get; set; }

    [JsonPropertyName("metadata")]
    public Dictionary<string, string> Metadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Snapshot of the latest action and verification along with lists of completed changes, remaining
/// issues and recoverable failures.
/// </summary>
public sealed class AgentActionAwarenessState
{
    [JsonPropertyName("lastActionId")]
    public string LastActionId { get; set; } = string.Empty;

    [JsonPropertyName("lastActionType")]
    public AgentActionType LastActionType { get; set; }

    [JsonPropertyName("lastActionStatus")]
    public AgentActionStatus LastActionStatus { get; set; }

    [JsonPropertyName("lastFailureType")]
    public string? LastFailureType { get; set; }

    /// <summary>
    /// Nullable so a state with no verification yet can be told apart from one that has a level.
    /// </summary>
    [JsonPropertyName("lastVerifiedLevel")]
    public AgentVerificationLevel? LastVerifiedLevel { get; set; }

    [JsonPropertyName("lastVerificationStatus")]
    public AgentVerificationStatus? LastVerificationStatus { get; set; }

    [JsonPropertyName("completedChanges")]
    public IReadOnlyList<string> CompletedChanges { get; set; } = Array.Empty<string>();

    [JsonPropertyName("remainingIssues")]
    public IReadOnlyList<string> RemainingIssues { get; set; } = Array.Empty<string>();

    [JsonPropertyName("recoverableFailures")]
    public IReadOnlyList<string> RecoverableFailures { get; set; } = Array.Empty<string>();

    [JsonPropertyName("nextRecommendedAction")]
    public string? NextRecommendedAction { get; set; }

    /// <summary>
    /// Null means no objective confidence has been recorded, which is distinct from 0.0.
    /// </summary>
    [JsonPropertyName("objectiveConfidence")]
    public double? ObjectiveConfidence { get; set; }

    [JsonPropertyName("updatedAtUtc")]
    public DateTimeOffset UpdatedAtUtc { get; set; }

    /// <summary>
    /// A single shared instance created once at type initialization, so its UpdatedAtUtc holds that
    /// moment, not the time it is read.
    /// </summary>
    public static readonly AgentActionAwarenessState Empty = new()
    {
        LastActionId = string.Empty,
        LastActionType = AgentActionType.Unknown,
        LastActionStatus = AgentActionStatus.Skipped,
        LastFailureType = null,
        LastVerifiedLevel = null,
        LastVerificationStatus = null,
        CompletedChanges = Array.Empty<string>(),
        RemainingIssues = Array.Empty<string>(),
        RecoverableFailures = Array.Empty<string>(),
        NextRecommendedAction = null,
        ObjectiveConfidence = null,
        UpdatedAtUtc = DateTimeOffset.UtcNow
    };
}

/// <summary>
/// Flattened form of the awareness state, in which statuses and the last action are plain strings
/// instead of enum values.
/// </summary>
public sealed class AgentActionAwarenessSummary
{
    [JsonPropertyName("lastAction")]
    public string LastAction { get; set; } = string.Empty;

    [JsonPropertyName("lastActionStatus")]
    public string LastActionStatus { get; set; } = string.Empty;

    [JsonPropertyName("lastFailureType")]
    public string? LastFailureType { get; set; }

    [JsonPropertyName("lastVerificationStatus")]
    public string? LastVerificationStatus { get; set; }

    [JsonPropertyName("objectiveConfidence")]
    public double? ObjectiveConfidence { get; set; }

    [JsonPropertyName("updatedAtUtc")]
    public DateTimeOffset UpdatedAtUtc { get; set; }

    [JsonPropertyName("completedChanges")]
    public IReadOnlyList<string> CompletedChanges { get; set; } = Array.Empty<string>();

    [JsonPropertyName("remainingIssues")]
    public IReadOnlyList<string> RemainingIssues { get; set; } = Array.Empty<string>();

    [JsonPropertyName("recoverableFailures")]
    public IReadOnlyList<string> RecoverableFailures { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Free-text rendering of the summary, empty until something fills it.
    /// </summary>
    [JsonPropertyName("summaryText")]
    public string SummaryText { get; set; } = string.Empty;
}
