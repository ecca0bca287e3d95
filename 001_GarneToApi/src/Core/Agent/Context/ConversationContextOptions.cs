/*
 * Holds conversation context limits under a configuration section name.
 * EffectivePromptHistoryTokens uses PromptHistoryTokens when it is positive and otherwise falls
 * back to MaxRetainedTokens.
 */
namespace GarneTo.Api.Core.Agent.Context;

public sealed class ConversationContextOptions
{
    public const string SectionName = "ConversationContext";

    public int MaxRetainedTokens { get; set; } = 700_000;
    public int PromptHistoryTokens { get; set; } = 0;
    public int EffectivePromptHistoryTokens => PromptHistoryTokens > 0 ? PromptHistoryTokens : MaxRetainedTokens;
    public int WarningPercent { get; set; } = 70;
    public int CompactionPercent { get; set; } = 97;
    public int CriticalPercent { get; set; } = 98;
    public int CompactionTargetPercent { get; set; } = 40;
    public int HandoffMemoryMaxTokens { get; set; } = 12_000;
    public int RecentMessagesToPreserve { get; set; } = 12;
}
