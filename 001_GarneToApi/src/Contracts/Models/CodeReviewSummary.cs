/*
 * Carries a code review result as JSON: a risk level, findings, and lists for scope, changed files
 * and impacted files, all init-only and starting empty.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed class CodeReviewSummary
{
    /// <summary>
    /// Defaults to "low" when not given.
    /// </summary>
    [JsonPropertyName("riskLevel")]
    public string RiskLevel { get; init; } = "low";

    [JsonPropertyName("findings")]
    public IReadOnlyList<CodeReviewFinding> Findings { get; init; } = Array.Empty<CodeReviewFinding>();

    [JsonPropertyName("scope")]
    public IReadOnlyList<string> Scope { get; init; } = Array.Empty<string>();

    [JsonPropertyName("changedFiles")]
    public IReadOnlyList<string> ChangedFiles { get; init; } = Array.Empty<string>();

    [JsonPropertyName("impactedFiles")]
    public IReadOnlyList<string> ImpactedFiles { get; init; } = Array.Empty<string>();
}
