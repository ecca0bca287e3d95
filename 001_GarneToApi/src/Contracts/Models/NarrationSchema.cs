/*
 * Describes JSON payloads for System.Text.Json: per-task narration events with nested completion,
 * correction and changed-file parts, plus request context, PR and reviewer summaries, review
 * workflow state and run history entries. Most members carry an explicit JsonPropertyName, so
 * their wire names stay camelCase whatever naming policy the serializer options set. The few
 * records without attributes follow the caller's options instead. Nullable members are written as
 * JSON null unless marked WhenWritingNull. Lists default to empty arrays and many strings to fixed
 * defaults, so a fresh instance holds no null there.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

/// <summary>
/// No JsonPropertyName attributes here, so names come from the serializer options. Hypotheses
/// starts as an empty array. StoppedBecause is dropped from output when null, while CandidatePlan
/// is written as null.
/// </summary>
public sealed record AgentInvestigationFindings
{
    public IReadOnlyList<AgentInvestigationHypothesis> Hypotheses { get; init; } = Array.Empty<AgentInvestigationHypothesis>();

    public string? CandidatePlan { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StoppedBecause { get; init; }
}

public sealed record AgentInvestigationHypothesis
{
    /// <summary>
    /// Required, so an object initializer that leaves Statement unset does not compile. Supported
    /// stays false unless set.
    /// </summary>
    public required string Statement { get; init; }

    public bool Supported { get; init; }
}

/// <summary>
/// Public setters let one event be filled in step by step. Only StepState and FindingsAreCause are
/// dropped when null; every other unset nullable member is emitted as null.
/// </summary>
public sealed class AgentNarrationEvent
{
    [JsonPropertyName("taskId")]
    public string TaskId { get; set; } = string.Empty;

    [JsonPropertyName("eventType")]
    public string EventType { get; set; } = string.Empty;

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "progress";

    [JsonPropertyName("content")]
    public string Content { get; set; } = string.Empty;

    [JsonPropertyName("relatedFile")]
    public string? RelatedFile { get; set; }

    [JsonPropertyName("stepId")]
    public string? StepId { get; set; }

    [JsonPropertyName("linesAdded")]
    public int? LinesAdded { get; set; }

    [JsonPropertyName("linesRemoved")]
    public int? LinesRemoved { get; set; }

    [JsonPropertyName("source")]
    public string Source { get; set; } = "system";

    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("stepNumber")]
    public int? StepNumber { get; set; }

    [JsonPropertyName("stepCount")]
    public int? StepCount { get; set; }

    [JsonPropertyName("stepState")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StepState { get; set; }

    [JsonPropertyName("fileContent")]
    public string? FileContent { get; set; }

    [JsonPropertyName("terminalOutput")]
    public string? TerminalOutput { get; set; }

    [JsonPropertyName("passed")]
    public bool? Passed { get; set; }

    [JsonPropertyName("rationale")]
    public string? Rationale { get; set; }

    [JsonPropertyName("component")]
    public string? Component { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("findingsAreCause")]
    public bool? FindingsAreCause { get; set; }

    [JsonPropertyName("changedFiles")]
    public IReadOnlyList<NarrationChangedFile>? ChangedFiles { get; set; }

    [JsonPropertyName("planSteps")]
    public IReadOnlyList<NarrationPlanStep>? PlanSteps { get; set; }

    [JsonPropertyName("correction")]
    public NarrationCorrection? Correction { get; set; }

    [JsonPropertyName("decision")]
    public NarrationDecision? Decision { get; set; }

    [JsonPropertyName("scopeBoundary")]
    public string? ScopeBoundary { get; set; }

    [JsonPropertyName("completion")]
    public NarrationCompletion? Completion { get; set; }

    /// <summary>
    /// MemberwiseClone copies field values only. The copy shares ChangedFiles, PlanSteps,
    /// Correction, Decision and Completion with the original, so mutating a nested object through
    /// one shows through the other. Assigning a property on the copy leaves the original unchanged.
    /// </summary>
    public AgentNarrationEvent ShallowCopy() => (AgentNarrationEvent)MemberwiseClone();
}

/// <summary>
/// Verdict stays "unverified" unless set. The Verified, Open and Next lists stay null until
/// assigned and are then written as null.
/// </summary>
public sealed class NarrationCompletion
{
    [JsonPropertyName("verdict")]
    public string Verdict { get; set; } = "unverified";

    [JsonPropertyName("changed")]
    public string? Changed { get; set; }

    [JsonPropertyName("verified")]
    public IReadOnlyList<string>? Verified { get; set; }

    [JsonPropertyName("open")]
    public IReadOnlyList<string>? Open { get; set; }

    [JsonPropertyName("next")]
    public IReadOnlyList<string>? Next { get; set; }

    [JsonPropertyName("demoLogin")]
    public NarrationDemoLogin? DemoLogin { get; set; }
}

public sealed class NarrationCorrection
{
    [JsonPropertyName("cause")]
    public string Cause { get; set; } = string.Empty;

    [JsonPropertyName("fix")]
    public string? Fix { get; set; }

    [JsonPropertyName("recheck")]
    public string? Recheck { get; set; }
}

/// <summary>
/// Line counts are plain ints defaulting to 0, so a file with no counts reports 0 added and 0
/// removed. Diff may be null.
/// </summary>
public sealed class NarrationChangedFile
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    [JsonPropertyName("linesAdded")]
    public int LinesAdded { get; set; }

    [JsonPropertyName("linesRemoved")]
    public int LinesRemoved { get; set; }

    [JsonPropertyName("diff")]
    public string? Diff { get; set; }
}

/// <summary>
/// Concern is required. Where, Impact and WhyNotInThisFix are optional and, with no attributes,
/// serialize under the options' naming policy.
/// </summary>
public sealed record AgentNoticedIssue
{
    public required string Concern { get; init; }

    public string? Where { get; init; }

    public string? Impact { get; init; }

    public string? WhyNotInThisFix { get; init; }
}

/// <summary>
/// Mode and Stage are non-nullable enums, so when the JSON omits them they hold the enum's zero
/// value.
/// </summary>
public sealed class AgentRequestContext
{
    [JsonPropertyName("workspaceRoot")]
    public string? WorkspaceRoot { get; set; }
    [JsonPropertyName("mode")]
    public AgentMode Mode { get; set; }
    [JsonPropertyName("stage")]
    public RequestStage Stage { get; set; }
    [JsonPropertyName("ideAction")]
    public AgentIdeActionContext? IdeAction { get; set; }
    [JsonPropertyName("systemPromptOverride")]
    public string? SystemPromptOverride { get; set; }

    [JsonPropertyName("instructions")]
    public string? Instructions { get; set; }
}

/// <summary>
/// Init-only, so the object is fixed once built. Every list starts empty and ValidationResults
/// starts as "Not run.", so a summary built without validation data still serializes readable
/// values.
/// </summary>
public sealed class AgentPrSummary
{
    [JsonPropertyName("intent")]
    public string Intent { get; init; } = string.Empty;

    [JsonPropertyName("filesChanged")]
    public IReadOnlyList<string> FilesChanged { get; init; } = Array.Empty<string>();

    [JsonPropertyName("keyChanges")]
    public IReadOnlyList<string> KeyChanges { get; init; } = Array.Empty<string>();

    [JsonPropertyName("risks")]
    public IReadOnlyList<string> Risks { get; init; } = Array.Empty<string>();

    [JsonPropertyName("validationResults")]
    public string ValidationResults { get; init; } = "Not run.";

    [JsonPropertyName("impactedTests")]
    public IReadOnlyList<string> ImpactedTests { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Init-only like AgentPrSummary, with empty-array defaults for each list and an empty Summary.
/// </summary>
public sealed class AgentReviewerSummary
{
    [JsonPropertyName("summary")]
    public string Summary { get; init; } = string.Empty;

    [JsonPropertyName("filesChanged")]
    public IReadOnlyList<string> FilesChanged { get; init; } = Array.Empty<string>();

    [JsonPropertyName("riskAreas")]
    public IReadOnlyList<string> RiskAreas { get; init; } = Array.Empty<string>();

    [JsonPropertyName("suggestedReviewFocus")]
    public IReadOnlyList<string> SuggestedReviewFocus { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Both lists default to empty arrays, so a review with no explanations serializes [] rather than
/// null.
/// </summary>
public sealed class AgentReviewModeOutput
{
    [JsonPropertyName("fileExplanations")]
    public IReadOnlyList<AgentTouchedFileExplanation> FileExplanations { get; init; } = Array.Empty<AgentTouchedFileExplanation>();

    [JsonPropertyName("followUpChecks")]
    public IReadOnlyList<string> FollowUpChecks { get; init; } = Array.Empty<string>();
}

public sealed class AgentTouchedFileExplanation
{
    [JsonPropertyName("file")]
    public string File { get; init; } = string.Empty;

    [JsonPropertyName("whyTouched")]
    public string WhyTouched { get; init; } = string.Empty;

    [JsonPropertyName("likelyDownstreamImpact")]
    public string LikelyDownstreamImpact { get; init; } = string.Empty;
}

/// <summary>
/// Starts as "disabled" with no pending request and an empty history. The setters are public, so
/// History changes only by assigning a whole new list.
/// </summary>
public sealed class AgentReviewWorkflowState
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = "disabled";

    [JsonPropertyName("pendingRequest")]
    public AgentReviewPendingRequest? PendingRequest { get; set; }

    [JsonPropertyName("history")]
    public IReadOnlyList<AgentReviewHistoryEntry> History { get; set; } = Array.Empty<AgentReviewHistoryEntry>();
}

/// <summary>
/// IsRunning, IsCompleted and IsFailed are separate flags, and this type sets no rule among them.
/// LastUpdatedUtc is non-nullable, so an entry that never had it set holds default(DateTimeOffset).
/// </summary>
public sealed class AgentRunHistoryEntry
{
    [JsonPropertyName("runId")]
    public string? RunId { get; set; }

    [JsonPropertyName("taskId")]
    public string TaskId { get; set; } = string.Empty;

    [JsonPropertyName("conversationId")]
    public string? ConversationId { get; set; }

    [JsonPropertyName("objective")]
    public string? Objective { get; set; }

    [JsonPropertyName("workItemId")]
    public string? WorkItemId { get; set; }

    [JsonPropertyName("stage")]
    public string? Stage { get; set; }

    [JsonPropertyName("statusMessage")]
    public string? StatusMessage { get; set; }

    [JsonPropertyName("isRunning")]
    public bool IsRunning { get; set; }

    [JsonPropertyName("isCompleted")]
    public bool IsCompleted { get; set; }

    [JsonPropertyName("isFailed")]
    public bool IsFailed { get; set; }

    [JsonPropertyName("lastUpdatedUtc")]
    public DateTimeOffset LastUpdatedUtc { get; set; }

    /// <summary>The time of the run's first recorded event; null when none is kept.</summary>
    [JsonPropertyName("startedAtUtc")]
    public DateTimeOffset? StartedAtUtc { get; set; }

    /// <summary>
    /// Counts default to 0. LatestCheckpointId stays null when no checkpoint is recorded.
    /// </summary>
    [JsonPropertyName("checkpointCount")]
    public int CheckpointCount { get; set; }

    [JsonPropertyName("commandCount")]
    public int CommandCount { get; set; }

    [JsonPropertyName("latestCheckpointId")]
    public string? LatestCheckpointId { get; set; }
}
