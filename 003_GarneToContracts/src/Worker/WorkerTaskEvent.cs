using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarneTo.Contracts.Worker;

/// <summary>
/// Machine-readable event envelope emitted by the local worker process.
/// </summary>
/// <param name="ProtocolVersion">Protocol version used by this event.</param>
/// <param name="Sequence">Monotonic per-task event sequence.</param>
/// <param name="EventId">Stable identifier for this event.</param>
/// <param name="TaskId">Run task id this event belongs to.</param>
/// <param name="EventType">Dotted event name, for example <c>task.started</c>.</param>
/// <param name="TimestampUtc">UTC timestamp for this event.</param>
/// <param name="CorrelationId">Caller-supplied correlation id.</param>
/// <param name="Payload">Event-specific JSON object.</param>
public sealed record WorkerTaskEvent(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("eventId")] string EventId,
    [property: JsonPropertyName("taskId")] string TaskId,
    [property: JsonPropertyName("eventType")] string EventType,
    [property: JsonPropertyName("timestampUtc")] DateTimeOffset TimestampUtc,
    [property: JsonPropertyName("correlationId")] string CorrelationId,
    [property: JsonPropertyName("payload")] JsonElement Payload);

/// <summary>
/// Payload of a status event emitted by the local worker process.
/// </summary>
/// <param name="Status">Current worker status token.</param>
/// <param name="Phase">Optional phase token within the current status.</param>
public sealed record WorkerStatusEventPayload(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("phase")] string? Phase = null);
