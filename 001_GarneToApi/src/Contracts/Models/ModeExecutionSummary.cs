/*
 * A record with snake_case JSON names; its value equality compares AllowedToolGroups by reference,
 * so equal lists held in separate instances count as different.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed record ModeExecutionSummary
{
    [JsonPropertyName("mode")]
    public string Mode { get; init; } = string.Empty;

    [JsonPropertyName("allowed_tool_groups")]
    public IReadOnlyList<string> AllowedToolGroups { get; init; } = Array.Empty<string>();

    [JsonPropertyName("execution_profile_hint")]
    public string ExecutionProfileHint { get; init; } = string.Empty;
}
