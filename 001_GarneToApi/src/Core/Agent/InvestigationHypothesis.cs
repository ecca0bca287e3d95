/*
 * Immutable record for one investigation hypothesis; unset members default to empty strings, zero
 * confidence, no evidence files and Proposed status rather than null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed record InvestigationHypothesis
{
    public string Id { get; init; } = string.Empty;
    public string ReplacesId { get; init; } = string.Empty;
    public string Statement { get; init; } = string.Empty;
    /// <summary>
    /// No range is checked here, so any double is accepted.
    /// </summary>
    public double Confidence { get; init; }
    public InvestigationHypothesisStatus Status { get; init; } = InvestigationHypothesisStatus.Proposed;
    public IReadOnlyList<string> EvidenceFiles { get; init; } = Array.Empty<string>();
}
