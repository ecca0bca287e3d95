/*
 * Declares immutable records that carry an agent task's reporting inputs: stream events paired
 * with timestamps, and a snapshot of task state, progress, failure and approval details.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Contracts.Reporting;

namespace GarneTo.Api.Core.Agent.Reporting;

internal sealed record AgentReportTimedEvent(AgentStreamEvent Event, DateTimeOffset At);

/// <summary>
/// Events is non-nullable, while ModelUsage may be null as well as empty.
/// </summary>
internal sealed record AgentReportSnapshotSource(
    string TaskId,
    string? SessionId,
    string? RunId,
    string TaskType,
    string AgentMode,
    string Status,
    string? CurrentStep,
    int Progress,
    string? FailureType,
    string? FailureMessage,
    UserReportPendingApproval? PendingApproval,
    DateTimeOffset StartedAt,
    DateTimeOffset? LastModelCallAt,
    IReadOnlyList<AgentReportTimedEvent> Events,
    IReadOnlyList<UserReportModelUsage>? ModelUsage);
