namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// Immutable token-budget snapshot for progress and governance surfaces.
/// </summary>
public sealed record ContextBudgetSnapshot
{
    /// <summary>
    /// Total token budget allocated for the request.
    /// </summary>
    public int TotalBudget { get; init; }

    /// <summary>
    /// Budget reserved for LLM response generation.
    /// </summary>
    public int ReservedBudget { get; init; }

    /// <summary>
    /// Budget actually used by the assembled context.
    /// </summary>
    public int UsedBudget { get; init; }

    /// <summary>
    /// Tokens lost to context compression.
    /// </summary>
    public int CompressedTokens { get; init; }

    /// <summary>
    /// Tokens lost to hard truncation.
    /// </summary>
    public int TruncatedTokens { get; init; }

    /// <summary>
    /// Optional per-category budget allocations.
    /// </summary>
    public IReadOnlyDictionary<string, int> CategoryBudgets { get; init; } = new Dictionary<string, int>();
}
