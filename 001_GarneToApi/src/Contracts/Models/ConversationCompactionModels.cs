/*
 * Holds a measured token budget for a conversation's context window: used, window and free tokens,
 * a usage percentage, a compaction buffer, a per-part token breakdown and the measurement time,
 * all under camelCase JSON names.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed record ConversationContextWindowStatus
{
    [JsonPropertyName("usedTokens")]
    public int UsedTokens { get; init; }

    [JsonPropertyName("windowTokens")]
    public int WindowTokens { get; init; }

    [JsonPropertyName("usagePercent")]
    public double UsagePercent { get; init; }

    [JsonPropertyName("compactionBufferTokens")]
    public int CompactionBufferTokens { get; init; }

    [JsonPropertyName("freeTokens")]
    public int FreeTokens { get; init; }

    [JsonPropertyName("parts")]
    public IReadOnlyList<ConversationContextWindowPart> Parts { get; init; } = Array.Empty<ConversationContextWindowPart>();

    [JsonPropertyName("measuredAt")]
    public DateTimeOffset MeasuredAt { get; init; }
}

public sealed record ConversationContextWindowPart(
    [property: JsonPropertyName("part")] string Part,
    [property: JsonPropertyName("tokens")] int Tokens);
