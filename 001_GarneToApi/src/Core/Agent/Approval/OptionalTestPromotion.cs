namespace GarneTo.Api.Core.Agent.Approval;

/// <summary>
/// An optional test promotion attached to a proposed action.
/// </summary>
public sealed record OptionalTestPromotion(string Id, string Path, string ProofId);
