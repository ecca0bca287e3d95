/*
 * Covers pilot mode: the feedback a user submits and the entry it is stored as, review decisions,
 * recorded runs with their edits, and a snapshot that groups runs, feedback and decisions under
 * one session. It also holds the request and response for exporting sessions. The two request
 * types have settable properties for the serializer to fill. Every stored or exported type uses
 * init-only properties, so an instance cannot change once built.
 */
using System.Text.Json.Serialization;
using GarneTo.Api.Contracts;

namespace GarneTo.Api.Contracts.Models;

public sealed class PilotFeedbackRequest
{
    /// <summary>
    /// SessionId and RunId are optional here. PilotFeedbackEntry makes SessionId a non-nullable
    /// string that defaults to empty, so a request without one turns into an entry with an empty
    /// session id unless one is filled in.
    /// </summary>
    [JsonPropertyName("sessionId")]
    public string? SessionId { get; set; }

    [JsonPropertyName("runId")]
    public string? RunId { get; set; }

    [JsonPropertyName("rating")]
    public PilotFeedbackRating Rating { get; set; }

    [JsonPropertyName("issueCategory")]
    public PilotFeedbackIssueCategory IssueCategory { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}

public sealed class PilotFeedbackEntry
{
    /// <summary>
    /// FeedbackId has no nullable form and defaults to empty. Whatever builds the entry must set
    /// it, or all entries share "".
    /// </summary>
    [JsonPropertyName("feedbackId")]
    public string FeedbackId { get; init; } = string.Empty;

    [JsonPropertyName("sessionId")]
    public string SessionId { get; init; } = string.Empty;

    [JsonPropertyName("runId")]
    public string? RunId { get; init; }

    /// <summary>
    /// Left unset, this is default(DateTimeOffset), the minimum value, not the current time.
    /// </summary>
    [JsonPropertyName("timestampUtc")]
    public DateTimeOffset TimestampUtc { get; init; }

    [JsonPropertyName("rating")]
    public PilotFeedbackRating Rating { get; init; }

    [JsonPropertyName("issueCategory")]
    public PilotFeedbackIssueCategory IssueCategory { get; init; }

    [JsonPropertyName("note")]
    public string? Note { get; init; }
}

/// <summary>
/// Records an AgentReviewDecisionRequest together with the resulting decision kind, the task and a
/// time. Here File is non-nullable and defaults to empty, where the request allows null.
/// </summary>
public sealed class PilotReviewDecisionEntry
{
    [JsonPropertyName("taskId")]
    public string? TaskId { get; init; }

    [JsonPropertyName("file")]
    public string File { get; init; } = string.Empty;

    [JsonPropertyName("action")]
    public AgentReviewAction Action { get; init; }

    [JsonPropertyName("decision")]
    public AgentReviewDecisionKind Decision { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }

    [JsonPropertyName("stepIndex")]
    public int StepIndex { get; init; }

    [JsonPropertyName("timestampUtc")]
    public DateTimeOffset TimestampUtc { get; init; }
}

/// <summary>
/// Has the same fields as PlanStepResult's TargetPath, Action, Diff, line counts and review flags.
/// In this form TargetPath and Action are non-null and every field is init-only.
/// </summary>
public sealed class PilotEditRecord
{
    [JsonPropertyName("targetPath")]
    public string TargetPath { get; init; } = string.Empty;

    [JsonPropertyName("action")]
    public string Action { get; init; } = string.Empty;

    [JsonPropertyName("diff")]
    public string? Diff { get; init; }

    [JsonPropertyName("changedOldLineCount")]
    public int ChangedOldLineCount { get; init; }

    [JsonPropertyName("changedNewLineCount")]
    public int ChangedNewLineCount { get; init; }

    /// <summary>
    /// NoChangesDetected is kept apart from the line counts, so a reader should not work it out
    /// from both counts being 0.
    /// </summary>
    [JsonPropertyName("noChangesDetected")]
    public bool NoChangesDetected { get; init; }

    [JsonPropertyName("requiresExplicitReview")]
    public bool RequiresExplicitReview { get; init; }
}

/// <summary>
/// One agent run as pilot mode recorded it, with its prompt (redacted), plan, edits and outcome.
/// </summary>
public sealed class PilotRunRecord
{
    [JsonPropertyName("runId")]
    public string RunId { get; init; } = string.Empty;

    [JsonPropertyName("taskId")]
    public string? TaskId { get; init; }

    [JsonPropertyName("taskType")]
    public string TaskType { get; init; } = string.Empty;

    [JsonPropertyName("timestampUtc")]
    public DateTimeOffset TimestampUtc { get; init; }

    [JsonPropertyName("prompt")]
    public string Prompt { get; init; } = string.Empty;

    [JsonPropertyName("resolvedScope")]
    public IReadOnlyList<string> ResolvedScope { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Plan and Steps both hold PlanStep values but are separate lists, so they can differ in
    /// length and content.
    /// </summary>
    [JsonPropertyName("plan")]
    public IReadOnlyList<PlanStep> Plan { get; init; } = Array.Empty<PlanStep>();

    [JsonPropertyName("steps")]
    public IReadOnlyList<PlanStep> Steps { get; init; } = Array.Empty<PlanStep>();

    [JsonPropertyName("edits")]
    public IReadOnlyList<PilotEditRecord> Edits { get; init; } = Array.Empty<PilotEditRecord>();

    /// <summary>
    /// Diffs is a flat list apart from the Diff each edit record carries, and the type does not
    /// keep the two in step.
    /// </summary>
    [JsonPropertyName("diffs")]
    public IReadOnlyList<string> Diffs { get; init; } = Array.Empty<string>();

    [JsonPropertyName("approvalCount")]
    public int ApprovalCount { get; init; }

    [JsonPropertyName("rejectionCount")]
    public int RejectionCount { get; init; }

    /// <summary>
    /// Nullable flags have three states: true, false, and null when no outcome was recorded.
    /// </summary>
    [JsonPropertyName("buildPassed")]
    public bool? BuildPassed { get; init; }

    [JsonPropertyName("testsPassed")]
    public bool? TestsPassed { get; init; }

    [JsonPropertyName("validation")]
    public ValidationSummary? Validation { get; init; }

    [JsonPropertyName("tests")]
    public TestSummary? Tests { get; init; }

    [JsonPropertyName("metadata")]
    public ResponseMetadata Metadata { get; init; } = new();

    /// <summary>
    /// FailureReason is the only failure text on a run; a successful run leaves it null.
    /// </summary>
    [JsonPropertyName("failureReason")]
    public string? FailureReason { get; init; }

    [JsonPropertyName("auditTrail")]
    public IReadOnlyList<AgentAuditEntry> AuditTrail { get; init; } = Array.Empty<AgentAuditEntry>();
}

/// <summary>
/// Groups runs, feedback and review decisions by session id. The three lists default to empty
/// arrays, not null.
/// </summary>
public sealed class PilotSessionSnapshot
{
    [JsonPropertyName("sessionId")]
    public string SessionId { get; init; } = string.Empty;

    [JsonPropertyName("runs")]
    public IReadOnlyList<PilotRunRecord> Runs { get; init; } = Array.Empty<PilotRunRecord>();

    [JsonPropertyName("feedback")]
    public IReadOnlyList<PilotFeedbackEntry> Feedback { get; init; } = Array.Empty<PilotFeedbackEntry>();

    [JsonPropertyName("reviewDecisions")]
    public IReadOnlyList<PilotReviewDecisionEntry> ReviewDecisions { get; init; } = Array.Empty<PilotReviewDecisionEntry>();
}

public sealed class PilotExportRequest
{
    /// <summary>
    /// SessionIds is nullable while Formats defaults to an empty array, so a missing session list
    /// stays apart from an empty one.
    /// </summary>
    [JsonPropertyName("sessionIds")]
    public IReadOnlyList<string>? SessionIds { get; set; }

    [JsonPropertyName("formats")]
    public IReadOnlyList<PilotExportFormat> Formats { get; set; } = Array.Empty<PilotExportFormat>();
}

public sealed class PilotExportArtifact
{
    [JsonPropertyName("format")]
    public PilotExportFormat Format { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("contentType")]
    public string ContentType { get; init; } = string.Empty;

    /// <summary>
    /// The exported payload travels as one string, and ContentType tells the reader how to
    /// interpret it.
    /// </summary>
    [JsonPropertyName("content")]
    public string Content { get; init; } = string.Empty;
}

public sealed class PilotExportResponse
{
    /// <summary>
    /// The four counts are stored beside Exports rather than computed from it, so nothing here
    /// keeps them equal to any list length.
    /// </summary>
    [JsonPropertyName("sessionCount")]
    public int SessionCount { get; init; }

    [JsonPropertyName("runCount")]
    public int RunCount { get; init; }

    [JsonPropertyName("feedbackCount")]
    public int FeedbackCount { get; init; }

    [JsonPropertyName("reviewDecisionCount")]
    public int ReviewDecisionCount { get; init; }

    [JsonPropertyName("exports")]
    public IReadOnlyList<PilotExportArtifact> Exports { get; init; } = Array.Empty<PilotExportArtifact>();
}
