using GarneTo.Api.Core.Agent.Runtime;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Typed recovery decision: what to retry, with what constraints, what the
/// user is allowed to see. Retries are bounded (a single failure earns one
/// retry by default).
/// </summary>
public sealed class RecoveryDecision
{
    public AgentNextActionType NextAction { get; init; }
    public string Reason { get; init; } = string.Empty;

    /// <summary>Truthful, non-bluffing sentence safe to stream to the user.</summary>
    public string UserVisibleMessage { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to one retry per failure. A decision that allows no retry must set 0 explicitly.
    /// </summary>
    public int MaxRetriesForFailure { get; init; } = 1;

    /// <summary>
    /// Constraints injected into the retry prompt so the model resumes as the
    /// same task instead of restarting or inventing progress.
    /// </summary>
    public List<string> Constraints { get; init; } = new();

    /// <summary>
    /// True when the task stops here until the user acts. Retrying would not
    /// change the outcome.
    /// </summary>
    public bool IsTerminal { get; init; }
}
