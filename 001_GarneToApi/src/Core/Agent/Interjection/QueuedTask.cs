using System.Text.Json;
using System.Text.Json.Serialization;
namespace GarneTo.Api.Core.Agent.Interjection;
/// <summary>Record emitted when a queued background task reaches a final state.</summary>
public sealed record QueuedTaskCompletion(
    [property: JsonPropertyName("answer")] string Answer,
    [property: JsonPropertyName("completedAt")] DateTimeOffset CompletedAt,
    [property: JsonPropertyName("deliveredTo")] string[] DeliveredTo);
/// <summary>
/// A secretary-originated asynchronous task attached to one conversation.
/// </summary>
public sealed record QueuedTask(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt)
{
    /// <summary>Read-only contract for an independent parallel task.</summary>
    [JsonPropertyName("readOnlyAccess")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public QueuedReadOnlyAccess? ReadOnlyAccess { get; init; }

    /// <summary>Stable identity of the runner that currently owns a leased read-only task.</summary>
    [JsonPropertyName("backgroundOwner")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BackgroundOwner { get; init; }

    /// <summary>Authoritative result and delivery state for read-only tasks.</summary>
    [JsonPropertyName("completion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public QueuedTaskCompletion? Completion { get; init; }
}
/// <summary>The fixed states a <see cref="QueuedTask"/> may occupy.</summary>
public static class QueuedTaskStates
{
    /// <summary>Submitted and waiting.</summary>
    public const string Queued = "queued";

    /// <summary>Claimed and running.</summary>
    public const string Running = "running";

    /// <summary>Finished successfully (terminal).</summary>
    public const string Done = "done";

    /// <summary>Finished unsuccessfully (terminal).</summary>
    public const string Failed = "failed";

    /// <summary>Cancelled before it could finish (terminal).</summary>
    public const string Cancelled = "cancelled";

    /// <summary>True for a state no task may leave.</summary>
    public static bool IsFinal(string state) =>
        state is Done or Failed or Cancelled;
}
