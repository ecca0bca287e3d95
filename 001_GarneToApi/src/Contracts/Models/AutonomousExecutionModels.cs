/*
 * Defines the JSON shapes for asking for an autonomous run and for reporting what it did. The
 * request has settable properties, while the summary is init-only. Both start their list
 * properties as empty arrays, so an omitted list reads as empty rather than null.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed class AutonomousExecutionRequest
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("selectedFolder")]
    public string? SelectedFolder { get; set; }

    /// <summary>
    /// Nullable, so an omitted limit can be told apart from zero; the summary reports the limits as
    /// plain ints.
    /// </summary>
    [JsonPropertyName("maxSteps")]
    public int? MaxSteps { get; set; }

    [JsonPropertyName("maxRepairCycles")]
    public int? MaxRepairCycles { get; set; }

    [JsonPropertyName("changedFiles")]
    public IReadOnlyList<string> ChangedFiles { get; set; } = Array.Empty<string>();

    [JsonPropertyName("resolvedFiles")]
    public IReadOnlyList<string> ResolvedFiles { get; set; } = Array.Empty<string>();
}

public sealed class AutonomousRunSummary
{
    [JsonPropertyName("stepsExecuted")]
    public int StepsExecuted { get; init; }

    /// <summary>
    /// Starts null despite its non-nullable type, so whoever builds the summary must set it.
    /// </summary>
    [JsonPropertyName("validationResult")]
    public ValidationSummary ValidationResult { get; init; } = null!;

    [JsonPropertyName("repairCycles")]
    public int RepairCycles { get; init; }

    [JsonPropertyName("maxSteps")]
    public int MaxSteps { get; init; }

    [JsonPropertyName("maxRepairCycles")]
    public int MaxRepairCycles { get; init; }

    [JsonPropertyName("scope")]
    public IReadOnlyList<string> Scope { get; init; } = Array.Empty<string>();

    [JsonPropertyName("filesChanged")]
    public IReadOnlyList<string> FilesChanged { get; init; } = Array.Empty<string>();
}
