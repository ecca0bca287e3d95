/*
 * Token counts from fitting context into a prompt budget, along with the number of categories.
 */
namespace GarneTo.Api.Core.Agent.Models;

public sealed record PromptContextBudgetSummary
{
    public int AllocatedTokens { get; init; }

    public int TotalBudget { get; init; }

    public int CompressedTokens { get; init; }

    public int TruncatedTokens { get; init; }

    public int CategoryCount { get; init; }
}
