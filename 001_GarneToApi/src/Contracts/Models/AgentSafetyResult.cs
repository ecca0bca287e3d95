/*
 * Reports a safety verdict on an agent action as an immutable JSON object whose defaults describe
 * a permissive result (allowed, "low" risk, no stronger approval, no impacted paths), so only
 * deviations need setting.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed class AgentSafetyResult
{
    [JsonPropertyName("allowed")]
    public bool Allowed { get; init; } = true;

    [JsonPropertyName("reason")]
    public string Reason { get; init; } = string.Empty;

    [JsonPropertyName("riskLevel")]
    public string RiskLevel { get; init; } = "low";

    [JsonPropertyName("requiresStrongerApproval")]
    public bool RequiresStrongerApproval { get; init; }

    [JsonPropertyName("impactedPaths")]
    public IReadOnlyList<string> ImpactedPaths { get; init; } = Array.Empty<string>();
}
