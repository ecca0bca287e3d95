/*
 * Bundles an agent task's session state, optional background-task and run snapshots, final
 * summary, timeline events, tool invocations and checkpoints into one init-only object for
 * storage; lists default to empty arrays and the session state to a new instance.
 */
using GarneTo.Api.Core.Agent.Runtime;
using GarneTo.Api.Core.Agent.Timeline;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Persistence;

public sealed class AgentPersistedState
{
    public AgentSessionState SessionState { get; init; } = new();

    public AgentBackgroundTaskState? BackgroundTaskState { get; init; }

    public AgentRunStateSnapshot? RunState { get; init; }

    public string? FinalSummary { get; init; }

    public IReadOnlyList<AgentTimelineEvent> TimelineEvents { get; init; } = Array.Empty<AgentTimelineEvent>();

    public IReadOnlyList<string> ToolInvocations { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Checkpoints { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Defaults to the moment this object is constructed, not to any later save, unless an
    /// initializer sets it.
    /// </summary>
    public DateTimeOffset PersistedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
