/*
 * Describes one step on an agent task's timeline as a set of init-only properties; identity and
 * creation time fill themselves in unless the caller sets them.
 */
namespace GarneTo.Api.Core.Agent.Timeline;

public sealed class AgentTimelineEvent
{
    /// <summary>
    /// Defaults to a new GUID in "N" format, 32 hex digits with no hyphens, so each event gets its
    /// own id.
    /// </summary>
    public string EventId { get; init; } = Guid.NewGuid().ToString("N");
    public string TaskId { get; init; } = string.Empty;
    public string Stage { get; init; } = string.Empty;
    public AgentTimelineEventType Type { get; init; }
    public AgentTimelineStatus Status { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string? FilePath { get; init; }
    public Contracts.Models.AgentNarrationEvent? Narration { get; init; }
    public Contracts.Models.AgentRationale? Rationale { get; init; }
    public object? Data { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}
