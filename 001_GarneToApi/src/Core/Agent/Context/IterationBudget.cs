/*
 * Caps loop iterations at 25 by default, and reaching the cap itself counts as exhausted.
 */
namespace GarneTo.Api.Core.Agent.Context;

public sealed record IterationBudget
{
    public int MaxIterations { get; init; } = 25;

    public bool IsExhausted(int currentIterations)
        => currentIterations >= MaxIterations;

    public static readonly IterationBudget Default = new();
}
