/*
 * Holds an agent's usage counts for JSON output with camelCase names; every property is init-only,
 * so values are fixed once the object is built.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed class AgentUsageSummary
{
    [JsonPropertyName("llmCalls")]
    public int LlmCalls { get; init; }

    [JsonPropertyName("tokensUsed")]
    public int TokensUsed { get; init; }

    [JsonPropertyName("managedTokensUsed")]
    public int ManagedTokensUsed { get; init; }

    [JsonPropertyName("byokTokensUsed")]
    public int ByokTokensUsed { get; init; }

    [JsonPropertyName("creditsUsed")]
    public int CreditsUsed { get; init; }

    /// <summary>
    /// Defaults to 200 when the constructor or the JSON leaves it out.
    /// </summary>
    [JsonPropertyName("creditsTotal")]
    public int CreditsTotal { get; init; } = 200;
}
