/*
 * Describes one proof attempt as serialized with System.Text.Json. Some derived and metric-only
 * members are kept out of the payload. ProofRunMetrics.Calculate reads Id, Verdict, Promoted and
 * HasExecution to decide which attempts count as run.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed record ProofStep
{
    public required string Id { get; init; }
    public required string Kind { get; init; }
    public required string Claim { get; init; }

    /// <summary>The workspace-relative source file the claim is about.</summary>
    public string? Scope { get; init; }
    public ProofProbe? Probe { get; init; }
    public ProofExecution? Ran { get; init; }

    /// <summary>
    /// Left out of the written JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProofInteraction? Interaction { get; init; }

    /// <summary>
    /// True when Ran is set, or when Interaction has a positive ProcessId, a finite non-negative
    /// DurationMs and a non-blank Kind. For example, ProcessId 0 with DurationMs 12 gives false.
    /// </summary>
    [JsonIgnore]
    public bool HasExecution => Ran is not null ||
        (Interaction is { ProcessId: > 0 } interaction && interaction.DurationMs >= 0 &&
            double.IsFinite(interaction.DurationMs) && !string.IsNullOrWhiteSpace(interaction.Kind));

    public IReadOnlyList<ProofExecution> Executions { get; init; } = Array.Empty<ProofExecution>();
    public required string Observed { get; init; }
    /// <summary>
    /// Calculate treats only the exact strings "holds" and "refuted" as decided.
    /// </summary>
    public required string Verdict { get; init; }
    public string? Reason { get; init; }
    public string? Promoted { get; init; }

    [JsonIgnore]
    public JsonElement? MeasuredValue { get; init; }

    [JsonIgnore]
    public IReadOnlyList<ProofMetricClaim> MetricClaims { get; init; }

    [JsonIgnore]
    public IReadOnlyList<string> MetricSourceEvidenceIds { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Each claim is settled through its ProofIds or, if it has none, through its SourceEvidenceIds.
/// </summary>
public sealed record ProofMetricClaim(
    string Id,
    IReadOnlyList<string> ProofIds,
    IReadOnlyList<string> SourceEvidenceIds);
