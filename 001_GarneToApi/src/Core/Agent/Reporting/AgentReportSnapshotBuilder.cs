/*
 * Turns an agent run's state and event stream into a redacted, size-bounded snapshot for a user
 * report. Each event is classified into a kind, ranked so errors come first, then approvals, then
 * all other events newest first. Each event's text and file list are redacted and capped, and the
 * event list is cut to the snapshot limit. Timing fields are measured against the supplied now. As
 * a last step, events are dropped from the end until the serialized JSON fits the byte limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using GarneTo.Api.Contracts.Models;
using GarneTo.Contracts.Reporting;
using GarneTo.Contracts.Security;

namespace GarneTo.Api.Core.Agent.Reporting;

internal static class AgentReportSnapshotBuilder
{
    public static UserReportSnapshot Build(AgentReportSnapshotSource source, DateTimeOffset now)
    {
        // Blank paths are filtered out before Take, so the file cap counts only real paths. The
        // index records each event's position so later ordering can use it.
        var ranked = source.Events.Select((item, index) => new RankedEvent(index, Rank(item.Event), new UserReportEvent(
            item.At,
            Kind(item.Event),
            SecretRedactor.Redact(VisibleText(item.Event), UserReportLimits.SnapshotEventCharacters),
            (item.Event.Files ?? Array.Empty<string>()).Where(path => !string.IsNullOrWhiteSpace(path)).Take(UserReportLimits.SnapshotEventFiles).Select(path => SecretRedactor.Redact(path, UserReportLimits.SnapshotEventCharacters)).ToArray()))).ToArray();
        // Truncated is decided before any events are cut, from the full event count.
        var truncated = ranked.Length > UserReportLimits.SnapshotEvents;
        // Example: with a limit of 3 and events [tool, error, narration, approval, tool], the
        // result is error, approval, then the tool at index 4. Errors and approvals keep their
        // source order.
        var events = ranked.Where(item => item.Priority == 0)
            .Concat(ranked.Where(item => item.Priority == 1))
            .Concat(ranked.Where(item => item.Priority == 2).OrderByDescending(item => item.Index))
            .Take(UserReportLimits.SnapshotEvents)
            .Select(item => item.Value)
            .ToArray();
        // With no events, the time since the last event is measured from the start time instead.
        var latest = source.Events.Count == 0 ? source.StartedAt : source.Events.Max(item => item.At);
        var snapshot = new UserReportSnapshot
        {
            TaskId = source.TaskId,
            SessionId = NullIfBlank(source.SessionId),
            RunId = NullIfBlank(source.RunId),
            TaskType = source.TaskType,
            AgentMode = source.AgentMode,
            Status = source.Status,
            CurrentStep = SecretRedactor.Redact(source.CurrentStep, 300),
            Progress = Math.Clamp(source.Progress, 0, 100),
            FailureType = NullIfBlank(source.FailureType),
            PendingApproval = source.PendingApproval,
            SecondsSinceLastEvent = SecondsBetween(latest, now),
            SecondsSinceLastModelCall = source.LastModelCallAt.HasValue ? SecondsBetween(source.LastModelCallAt.Value, now) : null,
            StartedAt = source.StartedAt,
            ElapsedSeconds = SecondsBetween(source.StartedAt, now),
            Models = source.ModelUsage is null ? null : new List<UserReportModelUsage>(source.ModelUsage),
            Events = events,
            Truncated = truncated
        };
        snapshot.FailureMessage = string.IsNullOrWhiteSpace(source.FailureMessage) ? null : SecretRedactor.Redact(source.FailureMessage, UserReportLimits.SnapshotFailureCharacters);
        // Each pass re-serializes and drops the last event, which is always the lowest-ranked one
        // kept. The loop also ends once no events remain.
        while (snapshot.Events.Count > 0 && JsonSerializer.SerializeToUtf8Bytes(snapshot).Length > UserReportLimits.SnapshotBytes)
        {
            snapshot = snapshot with { Events = snapshot.Events.Take(snapshot.Events.Count - 1).ToArray(), Truncated = true };
        }
        return snapshot;
    }

    /// <summary>
    /// A negative span becomes 0, and fractions are truncated, so 2.9 seconds becomes 2.
    /// </summary>
    private static long SecondsBetween(DateTimeOffset from, DateTimeOffset to) => Math.Max(0, (long)(to - from).TotalSeconds);
    /// <summary>
    /// Falls back only on null, so an empty Message is still chosen over CurrentStep.
    /// </summary>
    private static string VisibleText(AgentStreamEvent item) => item.Message ?? item.CurrentStep ?? item.EventName ?? item.Type ?? string.Empty;

    private static int Rank(AgentStreamEvent item) => Kind(item) switch
    {
        "error" => 0,
        "approval" => 1,
        _ => 2
    };

    /// <summary>
    /// The test order decides ties. For example, "approval_failed" becomes "approval" and
    /// "tool_error" becomes "error". Type is consulted only when EventName is null.
    /// </summary>
    private static string Kind(AgentStreamEvent item)
    {
        var value = item.EventName ?? item.Type ?? string.Empty;
        if (item.ActionRequest is not null || value.Contains("approval", StringComparison.OrdinalIgnoreCase)) return "approval";
        if (value.Contains("fail", StringComparison.OrdinalIgnoreCase) || value.Contains("error", StringComparison.OrdinalIgnoreCase)) return "error";
        if (item.CommandExecution is not null || item.ActionResult is not null || value.Contains("tool", StringComparison.OrdinalIgnoreCase)) return "tool";
        if (item.Narration is not null || value.Contains("narration", StringComparison.OrdinalIgnoreCase)) return "narration";
        return "status_update";
    }

    /// <summary>
    /// Non-blank values come back trimmed.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    private sealed record RankedEvent(int Index, int Priority, UserReportEvent Value);
}
