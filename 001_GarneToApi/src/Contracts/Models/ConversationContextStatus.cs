/*
 * Describes how full one conversation's context is: token counts against a maximum, usage
 * percentages, warning, compaction and critical thresholds, compaction progress and a version
 * number. As a record with init-only members, it compares by value and is replaced rather than
 * edited.
 */
namespace GarneTo.Api.Contracts.Models;

using System.Text.Json.Serialization;

public sealed record ConversationContextStatus
{
    [JsonPropertyName("conversationId")]
    public string ConversationId { get; init; } = string.Empty;

    [JsonPropertyName("maximumTokens")]
    public int MaximumTokens { get; init; }

    [JsonPropertyName("rawTokens")]
    public int RawTokens { get; init; }

    [JsonPropertyName("distilledTokens")]
    public int DistilledTokens { get; init; }

    [JsonPropertyName("retainedTokens")]
    public int RetainedTokens { get; init; }

    [JsonPropertyName("availableTokens")]
    public int AvailableTokens { get; init; }

    [JsonPropertyName("usagePercent")]
    public double UsagePercent { get; init; }

    /// <summary>
    /// These three properties have no JsonPropertyName, so their JSON names follow the serializer's
    /// naming policy instead of a fixed name like their neighbours.
    /// </summary>
    public int PeakPromptTokens { get; init; }

    public int ModelContextWindowTokens { get; init; }

    public double PromptUsagePercent { get; init; }

    [JsonPropertyName("contextWindow")]
    public ConversationContextWindowStatus ContextWindow { get; init; }

    [JsonPropertyName("warningPercent")]
    public int WarningPercent { get; init; }

    [JsonPropertyName("compactionPercent")]
    public int CompactionPercent { get; init; }

    [JsonPropertyName("criticalPercent")]
    public int CriticalPercent { get; init; }

    /// <summary>
    /// CompactionState defaults to "none" and LastCompactedAt to null, so a status built without
    /// compaction data reads as never compacted.
    /// </summary>
    [JsonPropertyName("compactionState")]
    public string CompactionState { get; init; } = "none";

    [JsonPropertyName("compactionCount")]
    public int CompactionCount { get; init; }

    [JsonPropertyName("lastCompactedAt")]
    public DateTimeOffset? LastCompactedAt { get; init; }

    [JsonPropertyName("newThreadRecommended")]
    public bool NewThreadRecommended { get; init; }

    [JsonPropertyName("version")]
    public long Version { get; init; }
}
