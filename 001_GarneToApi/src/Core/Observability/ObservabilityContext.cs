/*
 * Immutable set of identifiers that event builders read from the ambient context.
 */
namespace GarneTo.Api.Core.Observability;

public sealed record ObservabilityContext(
    string RequestId,
    string? UserId = null,
    string? SessionId = null,
    string? TaskId = null,
    string? RunId = null,
    string? PhaseId = null)
{
    /// <summary>
    /// Omitting phaseId clears any earlier phase instead of keeping it.
    /// </summary>
    public ObservabilityContext WithRun(string runId, string? phaseId = null)
        => this with { RunId = runId, PhaseId = phaseId };
}
