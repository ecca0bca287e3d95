/*
 * Lists the impacted tests and test projects under camelCase JSON names, with a list of
 * TestImpactReason entries; unset lists default to empty arrays.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed class TestImpactSummary
{
    [JsonPropertyName("impactedTests")]
    public IReadOnlyList<string> ImpactedTests { get; init; } = Array.Empty<string>();

    [JsonPropertyName("impactedTestProjects")]
    public IReadOnlyList<string> ImpactedTestProjects { get; init; } = Array.Empty<string>();

    [JsonPropertyName("reasoning")]
    public IReadOnlyList<TestImpactReason> Reasoning { get; init; } = Array.Empty<TestImpactReason>();
}
