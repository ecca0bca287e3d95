using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// One step in the Analyse → Behavioural Proof → Answer chain. Carries the
/// answer plus the probe actually <em>executed</em>.
/// </summary>
public sealed record BehaviourProofResult(ProofStep Proof, string Answer)
{
    /// <summary>
    /// The probe that was actually run.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public BehaviourProbePlan? ExecutedProbe { get; init; }
}
