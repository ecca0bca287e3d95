/*
 * Keeps each agent task's live state in memory and checks proposed decisions against it. The store
 * maps task ids, case-insensitively, to one AgentSessionState created by the first CreateOrGet.
 * Every later record or update call locks that state, applies the change and stamps UpdatedAt. The
 * runtime loop rejects decisions for a task that has ended and targets outside a non-empty
 * approved scope.
 */
using System.Collections.Concurrent;
using GarneTo.Api.Core.Agent.ActionAwareness;

namespace GarneTo.Api.Core.Agent.Runtime;

/// <summary>In-memory runtime state per task id. Record calls for an unknown task are ignored.</summary>
public sealed class AgentRuntimeStore : IAgentRuntimeStore
{
    private readonly ConcurrentDictionary<string, AgentSessionState> _sessions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// If the task already exists, its stored state is returned unchanged and the new session id,
    /// objective and scope are ignored. A new state gets its own copy of the scope.
    /// </summary>
    public AgentSessionState CreateOrGet(string taskId, string sessionId, string objective, IEnumerable<string>? approvedScope)
        => _sessions.GetOrAdd(taskId, _ => new AgentSessionState
        {
            TaskId = taskId,
            SessionId = sessionId,
            Objective = objective,
            ApprovedScope = approvedScope?.ToList() ?? new List<string>()
        });

    /// <summary>
    /// A blank or unknown task id yields null rather than throwing.
    /// </summary>
    public AgentSessionState? Get(string taskId)
        => !string.IsNullOrWhiteSpace(taskId) && _sessions.TryGetValue(taskId, out var state) ? state : null;

    public void UpdateStatus(string taskId, AgentRuntimeStatus status) => Update(taskId, state => state.Status = status);

    public void RecordAttempt(string taskId, AgentAttempt attempt) => Update(taskId, state => state.Attempts.Add(attempt));

    public void RecordObservation(string taskId, AgentObservation observation) => Update(taskId, state => state.Observations.Add(observation));

    public void RecordActionResult(string taskId, AgentActionExecutionResult result) => Update(taskId, state => state.ActionResults.Add(result));

    public void RecordVerificationResult(string taskId, AgentVerificationResult result) => Update(taskId, state => state.VerificationResults.Add(result));

    public void UpdateAwarenessState(string taskId, AgentActionAwarenessState state) => Update(taskId, session => session.AwarenessState = state);

    private void Update(string taskId, Action<AgentSessionState> change)
    {
        // Unknown task ids are ignored without error, so CreateOrGet must run before any record or
        // update call has an effect.
        if (Get(taskId) is not { } state)
        {
            return;
        }

        // Changes to the same task are serialized by locking its state object, so concurrent adds
        // to its lists do not interleave.
        lock (state)
        {
            change(state);
            state.UpdatedAt = DateTimeOffset.UtcNow;
        }
    }
}

/// <summary>
/// Refuses a decision once the run has ended, and one that names a target outside the approved
/// scope (when a scope was approved).
/// </summary>
public sealed class AgentRuntimeLoop : IAgentRuntimeLoop
{
    public AgentDecisionResult ValidateDecision(AgentDecision decision, AgentSessionState state)
    {
        if (state.IsTerminal)
        {
            return AgentDecisionResult.Reject($"The run has already ended ({state.Status}).");
        }

        // An empty approved scope means no restriction, and a decision without a target path is
        // never checked against the scope.
        if (!string.IsNullOrWhiteSpace(decision.TargetPath) && state.ApprovedScope.Count > 0 &&
            !state.ApprovedScope.Any(scope => IsWithin(decision.TargetPath, scope)))
        {
            return AgentDecisionResult.Reject($"'{decision.TargetPath}' is outside the approved scope.");
        }

        return AgentDecisionResult.Accept(decision);
    }

    internal static bool IsWithin(string path, string scope)
    {
        // Backslashes become slashes, and leading dots and slashes are stripped. For example,
        // "./src\App.tsx" becomes "src/App.tsx", which lies within scope "src/" (normalized to
        // "src"). Adding "/" to the prefix test stops "srcx/a" from matching scope "src".
        var normalizedPath = path.Replace('\\', '/').TrimStart('.', '/');
        var normalizedScope = scope.Replace('\\', '/').TrimStart('.', '/').TrimEnd('/');
        return string.Equals(normalizedPath, normalizedScope, StringComparison.OrdinalIgnoreCase) ||
            normalizedPath.StartsWith(normalizedScope + "/", StringComparison.OrdinalIgnoreCase);
    }
}
