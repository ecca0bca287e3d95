/*
 * Keeps agent runtime session state keyed by task id. CreateOrGet takes the task and session ids,
 * the objective and an optional approved scope, and Get may return null. The remaining methods
 * record attempts, observations, action and verification results, a status change and awareness
 * state against that task.
 */
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core.Agent.Context;

namespace GarneTo.Api.Core.Agent.Runtime;

public interface IAgentRuntimeStore
{
    AgentSessionState CreateOrGet(string taskId, string sessionId, string objective, IEnumerable<string>? approvedScope);
    AgentSessionState? Get(string taskId);
    void UpdateStatus(string taskId, AgentRuntimeStatus status);
    void RecordAttempt(string taskId, AgentAttempt attempt);
    void RecordObservation(string taskId, AgentObservation observation);
    void RecordActionResult(string taskId, AgentActionExecutionResult result);
    void RecordVerificationResult(string taskId, AgentVerificationResult result);
    void UpdateAwarenessState(string taskId, AgentActionAwarenessState state);
}
