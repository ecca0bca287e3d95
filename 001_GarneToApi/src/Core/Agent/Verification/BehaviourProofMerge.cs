using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>What a behaviour proof certifies about the operation its probe ran.</summary>
public static class BehaviourProofMerge
{
    /// <summary>
    /// The operation a proof certifies an activity of: one that ran and reached a verdict ("holds" or
    /// "refuted") on a named method; null otherwise.
    /// </summary>
    public static ProbeCanonicalOperation? CertifiedOperation(ProofStep proof, ProbeCanonicalOperation operation) =>
        proof.HasExecution && proof.Verdict is "holds" or "refuted" && !string.IsNullOrWhiteSpace(operation.TargetMethodIdentity)
            ? operation : null;
}

/// <summary>Whether the source a proof's graph was drawn from still stands.</summary>
public static class GraphScopeSafety
{
    /// <summary>
    /// True when there is no launch digest the sources were bound to, or a change rewrites the
    /// proof's scope file.
    /// </summary>
    public static bool BrokenSources(ProofStep proof, IReadOnlyList<ProbePromotionChange> changes, string launchDigest) =>
        string.IsNullOrWhiteSpace(launchDigest) || changes.Any(change =>
            proof.Scope is not null && change.TargetPath.Replace('\\', '/').TrimStart('/') == proof.Scope.Replace('\\', '/').TrimStart('/'));
}
