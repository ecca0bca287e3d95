using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarneTo.Contracts.Worker;

public sealed record WorkerConversationSummary(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAtUtc);

public sealed record WorkerTaskControlResponse(
    [property: JsonPropertyName("taskId")] string TaskId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("details")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? Details = null,
    [property: JsonPropertyName("correlationId")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CorrelationId = null);

public sealed record WorkerRunSummary(
    [property: JsonPropertyName("runId")] string RunId,
    [property: JsonPropertyName("taskId")] string TaskId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("startedAtUtc")] DateTimeOffset StartedAtUtc,
    [property: JsonPropertyName("completedAtUtc")] DateTimeOffset? CompletedAtUtc = null,
    [property: JsonPropertyName("conversationId")] string? ConversationId = null,
    [property: JsonPropertyName("objective")] string? Objective = null,
    [property: JsonPropertyName("workItemId")] string? WorkItemId = null,
    [property: JsonPropertyName("stage")] string? Stage = null,
    [property: JsonPropertyName("statusMessage")] string? StatusMessage = null,
    [property: JsonPropertyName("checkpointCount")] int CheckpointCount = 0,
    [property: JsonPropertyName("commandCount")] int CommandCount = 0,
    [property: JsonPropertyName("latestCheckpointId")] string? LatestCheckpointId = null);

public sealed record WorkerRunListResponse(
    [property: JsonPropertyName("runs")] IReadOnlyList<WorkerRunSummary> Runs);

public sealed record WorkerRunDetailsResponse(
    [property: JsonPropertyName("run")] WorkerRunSummary Run,
    [property: JsonPropertyName("events")] IReadOnlyList<WorkerTaskEvent> Events,
    [property: JsonPropertyName("finalMessage")] string? FinalMessage);
