namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// Describes how the Context Budget Controller should distribute tokens for
/// a particular model and task combination.
/// </summary>
public sealed record ContextBudgetPolicy
{
    /// <summary>
    /// Maximum total prompt tokens to send to the model (excluding response reservation).
    /// </summary>
    public int TotalBudget { get; init; }

    /// <summary>
    /// Tokens reserved for the model's response generation.
    /// </summary>
    public int ReservedForResponse { get; init; }

    /// <summary>
    /// Per-category maximum tokens. Categories not listed have no cap beyond the total budget.
    /// Keys: "system", "mode_role", "rules", "workspace", "artifact_lineage",
    ///       "conversation_history", "investigation", "response"
    /// </summary>
    public IReadOnlyDictionary<string, int> CategoryMaximums { get; init; }
        = new Dictionary<string, int>();
}
