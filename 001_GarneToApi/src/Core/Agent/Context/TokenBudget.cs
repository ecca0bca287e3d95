/*
 * Holds a total token limit, a share reserved for the reply, and per-category caps.
 */
namespace GarneTo.Api.Core.Agent.Context;

public sealed record TokenBudget
{
    public static readonly TokenBudget Default = new();

    public int MaxTokens { get; init; } = 128000;

    public int ReservedForResponse { get; init; } = 4096;

    public IReadOnlyDictionary<string, int> CategoryMaximums { get; init; } = new Dictionary<string, int>();

    /// <summary>
    /// Reaching the limit exactly also counts as exhausted: 128000 of 128000.
    /// </summary>
    public bool IsExhausted(int estimatedTokens) => estimatedTokens >= MaxTokens;

    /// <summary>
    /// With the defaults this is 128000 − 4096 = 123904, and it never goes below 0.
    /// </summary>
    public int AvailableForContext => Math.Max(0, MaxTokens - ReservedForResponse);
}
