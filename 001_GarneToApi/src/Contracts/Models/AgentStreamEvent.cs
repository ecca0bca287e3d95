/*
 * Defines the wire shapes streamed to a client during an agent run: a status event, a broad stream
 * event, an action decision record, a sidebar system step and a small safety approval flag. The
 * stream event's optional fields carry whichever payload its type needs. Most members map to
 * camel-case JSON keys through explicit attributes. ExcludedPromotionIds and every member of the
 * system step carry no such attribute, so their keys follow the serializer's naming policy. A few
 * members are left out of the output when null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Interjection;

namespace GarneTo.Api.Contracts.Models;

/// <summary>
/// The flag is init-only, so it is fixed once the object is built, and it defaults to false.
/// </summary>
public sealed class AgentSafetyApproval
{
    [JsonPropertyName("highRiskApproved")]
    public bool HighRiskApproved { get; init; }
}

public sealed class AgentStatusEvent
{
    [JsonPropertyName("runId")]
    public string? RunId { get; set; }

    [JsonPropertyName("conversationId")]
    public string? ConversationId { get; set; }

    [JsonPropertyName("stage")]
    public AgentStage Stage { get; set; }

    [JsonPropertyName("taskId")]
    public string TaskId { get; set; } = string.Empty;

    [JsonPropertyName("eventType")]
    public AgentStatusEventType EventType { get; set; }

    /// <summary>
    /// Defaults to Info when no severity is set.
    /// </summary>
    [JsonPropertyName("severity")]
    public AgentStatusSeverity Severity { get; set; } = AgentStatusSeverity.Info;

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("technicalCode")]
    public string? TechnicalCode { get; set; }

    [JsonPropertyName("relatedFilePath")]
    public string? RelatedFilePath { get; set; }

    [JsonPropertyName("isTerminal")]
    public bool IsTerminal { get; set; }

    [JsonPropertyName("requiresUserAction")]
    public bool RequiresUserAction { get; set; }

    [JsonPropertyName("userActionType")]
    public UserActionType UserActionType { get; set; }

    /// <summary>
    /// The timestamp is taken in UTC when the object is constructed, so an event built early and
    /// sent later carries its creation time. A deserialized event gets the sender's value instead.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("correlationId")]
    public string? CorrelationId { get; set; }

    [JsonPropertyName("stepId")]
    public string? StepId { get; set; }

    /// <summary>
    /// Keys compare ignoring case, so Path and path address one entry.
    /// </summary>
    [JsonPropertyName("metadata")]
    public Dictionary<string, string> Metadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Nothing here ties Type to the fields that are set, so any mix of payload fields can be sent
/// together.
/// </summary>
public sealed class AgentStreamEvent
{
    /// <summary>
    /// With two public constructors, System.Text.Json uses this parameterless one when reading an
    /// event, and Type starts as content.
    /// </summary>
    public AgentStreamEvent()
    {
    }

    /// <summary>An event of the given type and name whose payload travels as the JSON snapshot.</summary>
    public AgentStreamEvent(string type, string eventName, IReadOnlyDictionary<string, object?> payload)
    {
        Type = type;
        EventName = eventName;
        // The payload is serialized to a string once, here, so later changes to the dictionary do
        // not reach the event. Values declared as object serialize by their runtime type. For
        // example, a payload holding count set to 2 yields the snapshot {"count":2}.
        Snapshot = System.Text.Json.JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// Defaults to content, and the payload constructor overwrites it.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "content";

    [JsonPropertyName("actionRequest")]
    public ActionRequest? ActionRequest { get; set; }

    [JsonPropertyName("actionDecision")]
    public AgentActionDecisionEvent? ActionDecision { get; set; }

    [JsonPropertyName("eventName")]
    public string? EventName { get; set; }

    [JsonPropertyName("delta")]
    public string? Delta { get; set; }

    [JsonPropertyName("snapshot")]
    public string? Snapshot { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("files")]
    public IReadOnlyList<string>? Files { get; set; }

    [JsonPropertyName("confidence")]
    public double? Confidence { get; set; }

    [JsonPropertyName("executionState")]
    public AgentExecutionState? ExecutionState { get; set; }

    [JsonPropertyName("response")]
    public AgentResponse? Response { get; set; }

    [JsonPropertyName("taskId")]
    public string? TaskId { get; set; }

    [JsonPropertyName("taskStatus")]
    public string? TaskStatus { get; set; }

    [JsonPropertyName("currentStep")]
    public string? CurrentStep { get; set; }

    [JsonPropertyName("pipelineStage")]
    public string? PipelineStage { get; set; }

    [JsonPropertyName("progress")]
    public int? Progress { get; set; }

    [JsonPropertyName("reviewWorkflow")]
    public AgentReviewWorkflowState? ReviewWorkflow { get; set; }

    [JsonPropertyName("narration")]
    public AgentNarrationEvent? Narration { get; set; }

    [JsonPropertyName("rationale")]
    public AgentRationale? Rationale { get; set; }

    [JsonPropertyName("canonical")]
    public CanonicalResponseEnvelope? Canonical { get; set; }

    [JsonPropertyName("statusEvent")]
    public AgentStatusEvent? StatusEvent { get; set; }

    [JsonPropertyName("commandExecution")]
    public AgentCommandExecutionEvent? CommandExecution { get; set; }

    [JsonPropertyName("todoSnapshot")]
    public AgentTodoSnapshot? TodoSnapshot { get; set; }

    [JsonPropertyName("checkpointSummary")]
    public AgentCheckpointSummary? CheckpointSummary { get; set; }

    [JsonPropertyName("contextBudget")]
    public AgentContextBudgetStatus? ContextBudget { get; set; }

    [JsonPropertyName("compressionStatus")]
    public AgentCompressionStatus? CompressionStatus { get; set; }

    [JsonPropertyName("actionResult")]
    public AgentActionExecutionResult? ActionResult { get; set; }

    [JsonPropertyName("verificationResult")]
    public AgentVerificationResult? VerificationResult { get; set; }

    [JsonPropertyName("actionAwareness")]
    public AgentActionAwarenessSummary? ActionAwareness { get; set; }

    /// <summary>
    /// Unlike the fields above, these two carry an attribute that leaves them out of the output
    /// when they are null.
    /// </summary>
    [JsonPropertyName("systemStep")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AgentSystemStep? SystemStep { get; set; }

    [JsonPropertyName("taskQueue")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<QueuedTask>? TaskQueue { get; set; }
}

/// <summary>
/// The four required members must be set in any object initializer, and System.Text.Json also
/// demands them in incoming JSON. Feedback is dropped from the output when null.
/// </summary>
public sealed record AgentActionDecisionEvent
{
    [JsonPropertyName("actionId")]
    public required string ActionId { get; init; }
    [JsonPropertyName("decision")]
    public required string Decision { get; init; }
    [JsonPropertyName("source")]
    public required string Source { get; init; }
    [JsonPropertyName("grant")]
    public required string Grant { get; init; }
    [JsonPropertyName("feedback")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Feedback { get; init; }
    /// <summary>
    /// Has no attribute, so its key follows the serializer's naming policy. It defaults to an empty
    /// array.
    /// </summary>
    public IReadOnlyList<string> ExcludedPromotionIds { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Sidebar projection of one concrete audited act. Metadata stays flat so the
/// projector can surface it without knowing it came through job/hook/run
/// channels.
/// </summary>
public sealed record AgentSystemStep
{
    public required string Id { get; init; }

    /// <summary><see cref="AgentSystemStepKind"/> wire value.</summary>
    public required string Kind { get; init; }

    /// <summary><see cref="AgentStepOutcome"/> wire value.</summary>
    public required string Outcome { get; set; }

    /// <summary>The active-voice UI label; qualitative, never raw paths.</summary>
    public string? Subject { get; init; }

    public string? Detail { get; init; }

    public string? File { get; init; }

    /// <summary>
    /// The line counts are nullable, so an absent count stays distinct from zero.
    /// </summary>
    public int? LinesAdded { get; init; }

    public int? LinesRemoved { get; init; }

    /// <summary>Present for edits/writes; inline review renders this immutable snapshot, never a live-file diff.</summary>
    public string? Diff { get; init; }

    public ProofStep? Proof { get; init; }

    public string? ReusedExecutionId { get; init; }

    /// <summary>
    /// Duration, step number and step count are omitted when null. The other optional members of
    /// the step have no such attribute.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? DurationMs { get; init; }

    /// <summary>1-based occurrence index for repeated agent steps of one action.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? StepNumber { get; init; }

    /// <summary>Total occurrences for the same repeated agent step.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? StepCount { get; init; }
}
