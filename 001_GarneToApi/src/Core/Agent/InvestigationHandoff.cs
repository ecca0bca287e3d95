/*
 * Immutable description of what an investigation hands on: the evidence IDs and open questions it
 * rests on, whether runtime or data evidence is needed, and why.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarneTo.Api.Core.Agent;

public sealed record InvestigationHandoff(
    string[] ChangeBoundaries,
    string[] Contracts,
    string[] VerifiedObservationIds,
    string[] UnverifiedAssumptions,
    string[] MaterialUnknownQuestionIds,
    bool RuntimeEvidenceRequired,
    string[] RuntimeObservationIds,
    string Rationale)
{
    public bool DataEvidenceRequired { get; init; }

    public string[] DataObservationIds { get; init; } = [];
}
