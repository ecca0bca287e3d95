using GarneTo.Api.Contracts;

namespace GarneTo.Api.Core.Agent.ExecutionFailureHandling;

public static class FailureInference
{
    /// <summary>Stamps a failure that escaped the run as reached in the outer phase, under the run's ids.</summary>
    public static AgentResponse WithOuterPhase(AgentResponse response, string traceId, string? correlationId = null, string? runId = null)
    {
        response.FailureReachedPhase ??= FailureReachedPhases.Outer;
        response.TaskId ??= runId;
        response.Error ??= response.FailureReason;
        response.Content = string.IsNullOrWhiteSpace(response.Content) ? response.Summary ?? string.Empty : response.Content;
        return response;
    }
}
