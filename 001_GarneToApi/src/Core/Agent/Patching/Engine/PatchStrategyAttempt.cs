/*
 * Records one attempted patch strategy: whether it succeeded, its failure type and message, and an
 * optional score.
 */
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Patching.Engine;

public sealed class PatchStrategyAttempt
{
    public PatchStrategy Strategy { get; init; }

    public bool Success { get; init; }

    public AgentFailureType? FailureType { get; init; }

    public string Message { get; init; } = string.Empty;

    public double? Score { get; init; }
}
