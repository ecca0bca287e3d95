/*
 * Reports the usages found for one symbol, with a risk level and a list of recommended files;
 * RiskLevel is free text that defaults to "low" when absent.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed class ImpactAnalysisResult
{
    [JsonPropertyName("symbol")]
    public string Symbol { get; init; } = string.Empty;

    [JsonPropertyName("usages")]
    public IReadOnlyList<SymbolUsageEntry> Usages { get; init; } = Array.Empty<SymbolUsageEntry>();

    [JsonPropertyName("riskLevel")]
    public string RiskLevel { get; init; } = "low";

    [JsonPropertyName("recommendedFiles")]
    public IReadOnlyList<string> RecommendedFiles { get; init; } = Array.Empty<string>();
}
