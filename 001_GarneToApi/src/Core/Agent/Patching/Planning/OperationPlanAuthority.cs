namespace GarneTo.Api.Core.Agent.Patching.Planning;

/// <summary>
/// Stamps every plan operation with where its authority came from.
/// </summary>
public enum OperationPlanAuthority
{
    /// <summary>
    /// UserExplicit is zero, so an operation that was never stamped reads as user-explicit.
    /// </summary>
    UserExplicit,
    LlmPlanned,
    SafetyDerived,
    HeuristicAdvisory,
    EvidenceBound,
    PredecessorEvidence,
    SourceBackfilled,
    Unspecified,
    FreeForm,
}
