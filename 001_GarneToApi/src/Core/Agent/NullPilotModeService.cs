/*
 * No-op IPilotModeService for when pilot mode is off. IsEnabled is false, both Record methods
 * discard their input, and the session queries return null or an empty array. RecordFeedback and
 * Export throw InvalidOperationException.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class NullPilotModeService : IPilotModeService
{
    public bool IsEnabled => false;

    public void RecordRun(AgentRequest request, AgentResponse response, string? taskId = null, string? taskType = null, string? sessionId = null)
    {
    }

    public void RecordReviewDecision(string? sessionId, string? taskId, string? file, AgentReviewAction action, AgentReviewDecisionKind decision, string? reason, int stepIndex)
    {
    }

    /// <summary>
    /// Throws instead of returning a placeholder entry, so callers must check IsEnabled before
    /// calling this.
    /// </summary>
    public PilotFeedbackEntry RecordFeedback(PilotFeedbackRequest request)
    {
        throw new InvalidOperationException("Pilot mode is disabled.");
    }

    public PilotSessionSnapshot? GetSession(string sessionId) => null;

    public IReadOnlyList<PilotSessionSnapshot> GetSessions(IReadOnlyList<string>? sessionIds = null) =>
        Array.Empty<PilotSessionSnapshot>();

    public PilotExportResponse Export(PilotExportRequest request)
    {
        throw new InvalidOperationException("Pilot mode is disabled.");
    }
}
