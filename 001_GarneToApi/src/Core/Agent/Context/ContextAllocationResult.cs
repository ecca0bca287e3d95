/*
 * Holds the outcome of a context allocation and its token totals; WithinBudget is true when
 * allocated tokens do not exceed the budget.
 */
namespace GarneTo.Api.Core.Agent.Context;

public sealed record ContextAllocationResult
{
    public IReadOnlyList<ContextAllocation> Allocations { get; init; } = Array.Empty<ContextAllocation>();
    public int TotalAllocatedTokens { get; init; }
    public int TotalBudget { get; init; }
    public int TotalCompressedTokens { get; init; }
    public int TotalTruncatedTokens { get; init; }

    public bool WithinBudget => TotalAllocatedTokens <= TotalBudget;
}
