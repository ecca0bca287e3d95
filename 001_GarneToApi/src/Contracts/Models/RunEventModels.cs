/*
 * Describes events and state of a running agent task: commands it ran, checkpoints and their
 * history, and the state of a task on the background runner with its response and any pending
 * action. The types hold data only.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

/// <summary>
/// One shell command the agent ran during a task, streamed and kept in the run state.
/// </summary>
public sealed class AgentCommandExecutionEvent
{
    [JsonPropertyName("command")]
    public string Command { get; set; } = string.Empty;

    [JsonPropertyName("workingDirectory")]
    public string? WorkingDirectory { get; set; }

    /// <summary>running, completed, failed or cancelled.</summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// ExitCode and Output are nullable, so an event need not carry them. Readers should check
    /// Status rather than infer it from a missing exit code.
    /// </summary>
    [JsonPropertyName("exitCode")]
    public int? ExitCode { get; set; }

    [JsonPropertyName("output")]
    public string? Output { get; set; }
}

/// <summary>
/// A checkpoint with its changed files and time. AgentCheckpointHistoryEntry below has the same
/// fields plus ConversationId.
/// </summary>
public sealed class AgentCheckpointSummary
{
    [JsonPropertyName("checkpointId")]
    public string CheckpointId { get; set; } = string.Empty;

    [JsonPropertyName("taskId")]
    public string? TaskId { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("targetPath")]
    public string? TargetPath { get; set; }

    [JsonPropertyName("changedFiles")]
    public IReadOnlyList<string> ChangedFiles { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Left unset, Timestamp is default(DateTimeOffset), the minimum value, not the time of
    /// creation.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; set; }
}

public sealed class AgentCheckpointHistoryEntry
{
    [JsonPropertyName("checkpointId")]
    public string CheckpointId { get; set; } = string.Empty;

    [JsonPropertyName("taskId")]
    public string? TaskId { get; set; }

    [JsonPropertyName("conversationId")]
    public string? ConversationId { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("changedFiles")]
    public IReadOnlyList<string> ChangedFiles { get; set; } = Array.Empty<string>();

    [JsonPropertyName("timestamp")]
    public DateTimeOffset Timestamp { get; set; }

    [JsonPropertyName("targetPath")]
    public string? TargetPath { get; set; }
}

public sealed class AgentTodoSnapshot
{
}

/// <summary>
/// The state of a task queued on the background runner, as the task routes report it.
/// </summary>
public sealed class AgentBackgroundTaskState
{
    [JsonPropertyName("taskId")]
    public string TaskId { get; set; } = string.Empty;

    [JsonPropertyName("taskType")]
    public string TaskType { get; set; } = string.Empty;

    /// <summary>
    /// Status is free text, and Progress is a plain int whose range is not checked here.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("currentStep")]
    public string? CurrentStep { get; set; }

    [JsonPropertyName("progress")]
    public int Progress { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// Response is nullable, so a state can be reported before any response exists.
    /// </summary>
    [JsonPropertyName("response")]
    public AgentResponse? Response { get; set; }

    /// <summary>The action waiting for the user's decision, if any.</summary>
    [JsonPropertyName("pendingAction")]
    public Core.Agent.Approval.ActionRequest? PendingAction { get; set; }
}
