/*
 * Bundles the token, time, retry and iteration budgets. From usage figures supplied by the caller,
 * it answers whether any limit is hit and reports usage against each limit.
 */
namespace GarneTo.Api.Core.Agent.Context;

public sealed record RuntimeBudget
{
    public TokenBudget Tokens { get; init; } = TokenBudget.Default;

    public ExecutionBudget Time { get; init; } = ExecutionBudget.Default;

    public RetryBudget Retries { get; init; } = RetryBudget.Default;

    public IterationBudget Iterations { get; init; } = IterationBudget.Default;

    /// <summary>
    /// One exhausted sub-budget is enough. Under the defaults, 25 iterations with zero retries,
    /// time and tokens already returns true.
    /// </summary>
    public bool IsExhausted(int currentIterations, int currentRetries, TimeSpan elapsed, int estimatedTokens)
    {
        return Iterations.IsExhausted(currentIterations)
               || Retries.IsExhausted(currentRetries)
               || Time.IsExhausted(elapsed)
               || Tokens.IsExhausted(estimatedTokens);
    }

    /// <summary>
    /// Lists all four usages as current/limit pairs joined by commas, with seconds shown to one
    /// decimal place. It reports values only and does not mark which limit was reached.
    /// </summary>
    public string Describe(int currentIterations, int currentRetries, TimeSpan elapsed, int estimatedTokens)
    {
        var parts = new List<string>();

        parts.Add($"tokens={estimatedTokens}/{Tokens.MaxTokens}");
        parts.Add($"time={elapsed.TotalSeconds:F1}s/{Time.TotalBudget.TotalSeconds:F1}s");

        parts.Add($"iterations={currentIterations}/{Iterations.MaxIterations}");
        parts.Add($"retries={currentRetries}/{Retries.MaxRetries}");

        return string.Join(", ", parts);
    }

    public static readonly RuntimeBudget Default = new();
}
