/*
 * Outcome of running one patch strategy: the proposed full file content on success, otherwise a
 * failure type with an internal and a user-facing message.
 */
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Patching.Engine;

public sealed class PatchStrategyExecutionResult
{
    public bool Success { get; init; }

    public PatchStrategy Strategy { get; init; }

    public string ProposedContent { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to true, so a result that never sets it counts as deterministic.
    /// </summary>
    public bool IsDeterministic { get; init; } = true;

    public bool UsedSearchReplaceFallback { get; init; }

    public AgentFailureType? FailureType { get; init; }

    public string? FailureMessage { get; init; }

    public string? UserVisibleMessage { get; init; }
}
