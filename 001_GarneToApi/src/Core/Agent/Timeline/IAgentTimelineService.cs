/*
 * Records agent timeline events and reads them back per task id. Two helpers record a transition
 * between two named modes, and a continuity decision with its continuation mode plus an optional
 * parent task, work item and description. The two enums name an event's kind and its status.
 */
using System.Diagnostics.CodeAnalysis;
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core.Agent.Session;

namespace GarneTo.Api.Core.Agent.Timeline;

public enum AgentTimelineEventType
{
    Stage,
    Observation,
    Failure,
    Recovery,
    ToolCompleted,
    MilestoneCompleted,
    StageFailed
}

public enum AgentTimelineStatus
{
    Running,
    Succeeded,
    Failed,
    Blocked,
    Cancelled
}

public interface IAgentTimelineService
{
    AgentTimelineEvent Record(AgentTimelineEvent timelineEvent);
    IReadOnlyList<AgentTimelineEvent> GetEvents(string taskId);

    AgentTimelineEvent RecordModeTransition(
        string taskId,
        string fromMode,
        string toMode,
        string? reason = null);

    AgentTimelineEvent RecordContinuityDecision(
        string taskId,
        ContinuationMode continuationMode,
        string? parentTaskId = null,
        string? workItemId = null,
        string? description = null);
}
