/*
 * Defines the JSON shapes for worker task admin calls: a task snapshot, a list of snapshots, and
 * three request bodies for interjecting, deciding on an approval and controlling a task. Each
 * property is pinned to a camelCase JSON name, so renaming a C# parameter leaves the wire format
 * unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarneTo.Contracts.Worker;

/// <summary>
/// Null optional members are left out when serializing, while Progress is always written and is 0
/// unless set. Result and PendingAction carry arbitrary JSON as JsonElement, with no typed schema.
/// </summary>
public sealed record WorkerTaskResponse(
    [property: JsonPropertyName("taskId")] string TaskId,
    [property: JsonPropertyName("workspaceId")] string WorkspaceId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("phase")] string Phase,
    [property: JsonPropertyName("conversationId")] string ConversationId,
    [property: JsonPropertyName("createdAtUtc")] DateTimeOffset CreatedAtUtc,
    [property: JsonPropertyName("updatedAtUtc")] DateTimeOffset UpdatedAtUtc,
    [property: JsonPropertyName("correlationId")] string CorrelationId,
    [property: JsonPropertyName("taskType"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TaskType = null,
    [property: JsonPropertyName("progress")] int Progress = 0,
    [property: JsonPropertyName("error"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Error = null,
    [property: JsonPropertyName("result"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? Result = null,
    [property: JsonPropertyName("pendingAction"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? PendingAction = null);

public sealed record WorkerTaskListResponse(
    [property: JsonPropertyName("tasks")] IReadOnlyList<WorkerTaskResponse> Tasks);

public sealed record WorkerTaskInterjectionRequest(
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey);

/// <summary>
/// Comment has no ignore condition, so a null comment is written as an explicit null.
/// </summary>
public sealed record WorkerTaskDecisionRequest(
    [property: JsonPropertyName("approvalId")] string ApprovalId,
    [property: JsonPropertyName("comment")] string? Comment,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey);

/// <summary>
/// Force can be omitted in the constructor and then defaults to false.
/// </summary>
public sealed record WorkerTaskControlRequest(
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey,
    [property: JsonPropertyName("force")] bool Force = false);
