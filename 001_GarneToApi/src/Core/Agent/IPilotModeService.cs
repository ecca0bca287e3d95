/*
 * Records runs, review decisions and feedback against sessions, then reads them back as session
 * snapshots or as an export. IsEnabled reports whether the mode is on.
 */
using System.Collections.Generic;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Pilot mode aggregates run outcomes, review decisions and feedback per session.
/// </summary>
public interface IPilotModeService
{
    bool IsEnabled { get; }

    void RecordRun(
        AgentRequest request,
        AgentResponse response,
        string? taskId = null,
        string? taskType = null,
        string? sessionId = null);

    /// <summary>
    /// The signature accepts null for session, task, file and reason, while stepIndex must always
    /// be supplied.
    /// </summary>
    void RecordReviewDecision(
        string? sessionId,
        string? taskId,
        string? file,
        AgentReviewAction action,
        AgentReviewDecisionKind decision,
        string? reason,
        int stepIndex);

    PilotFeedbackEntry RecordFeedback(PilotFeedbackRequest request);

    PilotSessionSnapshot? GetSession(string sessionId);

    IReadOnlyList<PilotSessionSnapshot> GetSessions(IReadOnlyList<string>? sessionIds = null);

    PilotExportResponse Export(PilotExportRequest request);
}
