/*
 * Caps retries at 3 by default, and a retry count equal to the cap counts as exhausted.
 */
namespace GarneTo.Api.Core.Agent.Context;

public sealed record RetryBudget
{
    public int MaxRetries { get; init; } = 3;

    public bool HedgedRetriesEnabled { get; init; } = false;

    public bool IsExhausted(int currentRetries)
        => currentRetries >= MaxRetries;

    public static readonly RetryBudget Default = new();
}
