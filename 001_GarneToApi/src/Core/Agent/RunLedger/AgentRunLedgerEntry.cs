/*
 * Defines one ledger record and the factory that turns each kind of runtime event into one:
 * status, command, checkpoint, action, verification, timeline and policy decision. Task events use
 * the task id as their stream, so each task's history lands in one ledger file. Policy decisions
 * all share the "policy" stream. Each factory copies the event's message and status, turns a
 * related path into a one-item Scope (empty when the path is blank), and adds metadata specific to
 * the event.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core.Agent.Timeline;

namespace GarneTo.Api.Core.Agent.RunLedger;

/// <summary>One ledger line: what happened on a stream (a task, a session, or "policy").</summary>
public sealed class AgentRunLedgerEntry
{
    /// <summary>
    /// A fresh id per entry. The "N" format writes the Guid as 32 hex digits with no hyphens.
    /// </summary>
    public string EntryId { get; init; } = Guid.NewGuid().ToString("N");
    public string StreamId { get; init; } = string.Empty;
    public string? TaskId { get; init; }
    public string? SessionId { get; init; }
    public string Source { get; init; } = string.Empty;
    public string EventType { get; init; } = string.Empty;
    public string? Status { get; init; }
    public string Message { get; init; } = string.Empty;
    public IReadOnlyList<string> Scope { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Null when the event carries no extra data, as with checkpoint and timeline entries.
    /// </summary>
    public Dictionary<string, string>? Metadata { get; init; }
    /// <summary>
    /// Defaults to the moment the entry is built; factories that have the event's own timestamp
    /// overwrite it.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>Maps each kind of run record to a ledger entry on its task's stream.</summary>
public static class AgentRunLedgerEntryFactory
{
    public const string PolicyStream = "policy";

    /// <summary>
    /// The event's metadata is copied into a case-insensitive dictionary, and its stage is added
    /// under "stage", overwriting any key of that name. StreamId comes straight from TaskId, so a
    /// blank task id gives an entry that the durable ledger drops.
    /// </summary>
    public static AgentRunLedgerEntry FromStatus(AgentStatusEvent statusEvent) => new()
    {
        StreamId = statusEvent.TaskId,
        TaskId = statusEvent.TaskId,
        SessionId = statusEvent.ConversationId,
        Source = "status",
        EventType = statusEvent.EventType.ToString(),
        Status = statusEvent.Severity.ToString(),
        Message = statusEvent.Message,
        Scope = string.IsNullOrWhiteSpace(statusEvent.RelatedFilePath) ? Array.Empty<string>() : new[] { statusEvent.RelatedFilePath },
        Metadata = new Dictionary<string, string>(statusEvent.Metadata, StringComparer.OrdinalIgnoreCase) { ["stage"] = statusEvent.Stage.ToString() },
        CreatedAtUtc = statusEvent.Timestamp
    };

    /// <summary>
    /// Takes no session or timestamp from the event, so CreatedAtUtc is when the entry is built.
    /// The status and exit code are turned into text by string interpolation.
    /// </summary>
    public static AgentRunLedgerEntry FromCommand(string taskId, AgentCommandExecutionEvent commandEvent) => new()
    {
        StreamId = taskId,
        TaskId = taskId,
        Source = "command",
        EventType = "command",
        Status = $"{commandEvent.Status}",
        Message = commandEvent.Command,
        Scope = string.IsNullOrWhiteSpace(commandEvent.WorkingDirectory) ? Array.Empty<string>() : new[] { commandEvent.WorkingDirectory },
        Metadata = new Dictionary<string, string> { ["exitCode"] = $"{commandEvent.ExitCode}" }
    };

    /// <summary>
    /// The stream comes from the caller's task id, while TaskId comes from the checkpoint, so the
    /// two can differ. Only the fact that a checkpoint was made is recorded, not its details.
    /// </summary>
    public static AgentRunLedgerEntry FromCheckpoint(string taskId, AgentCheckpointSummary checkpoint) => new()
    {
        StreamId = taskId,
        TaskId = checkpoint.TaskId,
        Source = "checkpoint",
        EventType = "checkpoint",
        Status = "created",
        Message = "Checkpoint recorded."
    };

    public static AgentRunLedgerEntry FromActionResult(string taskId, AgentActionExecutionResult result) => new()
    {
        StreamId = taskId,
        TaskId = taskId,
        Source = "action",
        EventType = result.ActionType.ToString(),
        Status = result.Status.ToString(),
        Message = result.Message,
        Scope = string.IsNullOrWhiteSpace(result.TargetPath) ? Array.Empty<string>() : new[] { result.TargetPath },
        Metadata = new Dictionary<string, string> { ["actionId"] = result.ActionId, ["toolName"] = result.ToolName },
        CreatedAtUtc = result.Timestamp
    };

    /// <summary>
    /// The result's metadata is copied into a new case-sensitive dictionary before "failureType" is
    /// added, and that key overwrites any existing one of the same name. The evidence becomes the
    /// message.
    /// </summary>
    public static AgentRunLedgerEntry FromVerificationResult(string taskId, AgentVerificationResult result) => new()
    {
        StreamId = taskId,
        TaskId = taskId,
        Source = "verification",
        EventType = result.Level.ToString(),
        Status = result.Status.ToString(),
        Message = result.Evidence,
        Metadata = result.FailureType is null
            ? new Dictionary<string, string>(result.Metadata)
            : new Dictionary<string, string>(result.Metadata) { ["failureType"] = result.FailureType }
    };

    /// <summary>
    /// The timeline stage name becomes the event type, and the event's own timestamp is kept.
    /// </summary>
    public static AgentRunLedgerEntry FromTimeline(AgentTimelineEvent timelineEvent) => new()
    {
        StreamId = timelineEvent.TaskId,
        TaskId = timelineEvent.TaskId,
        Source = "timeline",
        EventType = timelineEvent.Stage,
        Status = timelineEvent.Status.ToString(),
        Message = timelineEvent.Message,
        Scope = string.IsNullOrWhiteSpace(timelineEvent.FilePath) ? Array.Empty<string>() : new[] { timelineEvent.FilePath },
        CreatedAtUtc = timelineEvent.CreatedAt
    };

    /// <summary>
    /// Policy decisions carry no task or session and always go to the shared "policy" stream. For
    /// example, allowed false gives Status "denied".
    /// </summary>
    public static AgentRunLedgerEntry FromPolicyDecision(string policyArea, string target, bool allowed, string reason, string policy) => new()
    {
        StreamId = PolicyStream,
        Source = "policy",
        EventType = policyArea,
        Status = allowed ? "allowed" : "denied",
        Message = reason,
        Scope = string.IsNullOrWhiteSpace(target) ? Array.Empty<string>() : new[] { target },
        Metadata = new Dictionary<string, string> { ["policy"] = policy }
    };
}
