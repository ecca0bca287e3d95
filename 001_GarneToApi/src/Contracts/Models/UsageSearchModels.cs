/*
 * Holds the request and response shapes of a symbol usage search. UsageSearchQuery carries an
 * optional session id, symbol and target path, a list of usage kinds to include, and a cap on
 * usages. UsageSearchResult echoes the symbol and lists SymbolUsageEntry items, each giving a
 * file, a symbol name, a usage type and a start and end line range.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed class UsageSearchResult
{
    [JsonPropertyName("symbol")]
    public string Symbol { get; init; } = string.Empty;

    [JsonPropertyName("usages")]
    public IReadOnlyList<SymbolUsageEntry> Usages { get; init; } = Array.Empty<SymbolUsageEntry>();
}

public sealed class SymbolUsageEntry
{
    [JsonPropertyName("filePath")]
    public string FilePath { get; init; } = string.Empty;

    [JsonPropertyName("symbolName")]
    public string SymbolName { get; init; } = string.Empty;

    [JsonPropertyName("usageType")]
    public string UsageType { get; init; } = string.Empty;

    [JsonPropertyName("startLine")]
    public int StartLine { get; init; }

    [JsonPropertyName("endLine")]
    public int EndLine { get; init; }
}

public sealed class UsageSearchQuery
{
    [JsonPropertyName("sessionId")]
    public string? SessionId { get; init; }

    [JsonPropertyName("symbol")]
    public string? Symbol { get; init; }

    [JsonPropertyName("targetPath")]
    public string? TargetPath { get; init; }

    [JsonPropertyName("includeKinds")]
    public IReadOnlyList<string> IncludeKinds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// MaxUsages defaults to 120 when the JSON omits maxUsages. An explicit value, including zero
    /// or a negative number, is kept as sent, because this class does no range check.
    /// </summary>
    [JsonPropertyName("maxUsages")]
    public int MaxUsages { get; init; } = 120;
}
