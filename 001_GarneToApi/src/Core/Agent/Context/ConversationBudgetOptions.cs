namespace GarneTo.Api.Core.Agent.Context;

/// <summary>Single conversation token budget (not per agent mode).</summary>
public sealed class ConversationBudgetOptions
{
    /// <summary>
    /// Configuration section this options class binds from.
    /// </summary>
    public const string SectionName = "ConversationBudget";
    public const int DefaultMaxConversationTokens = 2_000_000;

    public int MaxConversationTokens { get; set; } = DefaultMaxConversationTokens;
}
