/*
 * Computes summary counts for a proof run from its proof attempts and, optionally, from the claims
 * that cite them. Calculate first keeps the latest attempt per proof id, then picks out the
 * decided ones: those that ran and ended in "holds" or "refuted". Each claim is then sorted into
 * exactly one bucket: settled by execution, settled by reading, or unverified. Claim buckets stay
 * null when no claim list is passed.
 */
namespace GarneTo.Api.Contracts.Models;

public sealed record ProofRunMetrics(
    int Total,
    int Holds,
    int Refuted,
    int CouldNotRun,
    int Promoted,
    int? ClaimsSettledByExecution,
    int? ClaimsSettledByReading,
    int? UnverifiedClaims)
{
    /// <summary>
    /// Honesty ratio with provenance. Measured = claims settled by execution
    /// (empirical) or by reading (observational). Unmeasured = claims without execution proof.
    /// Claim counts are null when caller did not provide claims.
    /// </summary>
    public static ProofRunMetrics Calculate(
        IEnumerable<ProofStep> proofs,
        IReadOnlyList<ProofMetricClaim>? claims = null,
        IReadOnlySet<string>? verifiedSourceEvidenceIds = null)
    {
        // Attempts with a blank id are dropped and never count toward Total. For repeated ids, the
        // last attempt in input order replaces earlier ones, so a rerun "p1" that refuted after an
        // earlier holds counts only as refuted.
        var latestAttemptByProofId = proofs
            .Where(static proof => !string.IsNullOrWhiteSpace(proof.Id))
            .GroupBy(static proof => proof.Id, StringComparer.Ordinal)
            .Select(static group => group.Last())
            .ToArray();
        // Verdicts are matched exactly and case-sensitively. Any other verdict, or a proof without
        // execution, ends up in CouldNotRun.
        var decidedProofs = latestAttemptByProofId
            .Where(static proof => proof.HasExecution &&
                (proof.Verdict == "holds" || proof.Verdict == "refuted"))
            .ToArray();
        var decidedProofIds = decidedProofs
            .Select(static proof => proof.Id)
            .ToHashSet(StringComparer.Ordinal);
        int? executed = null;
        int? observational = null;
        int? unverified = null;
        if (claims is not null)
        {
            // Passing a claim list, even an empty one, turns all three claim counts from null into
            // zero-based counters.
            unverified = 0;
            executed = observational = unverified;
            // A duplicated claim id adds one unverified for the whole group, not one per copy. A
            // claim with a blank id is also unverified.
            foreach (var group in claims.GroupBy(static claim => claim.Id, StringComparer.Ordinal))
            {
                var claim = group.First();
                if (group.Count() != 1 || string.IsNullOrWhiteSpace(claim.Id))
                {
                    unverified = unverified is null ? null : unverified.Value + 1;
                    continue;
                }

                // Refuted proofs count as decided here, so a claim citing ["p1","p2"] with p2
                // refuted is still settled by execution. A claim with no proof ids never
                // qualifies.
                if (claim.ProofIds.Count > 0 && claim.ProofIds.All(decidedProofIds.Contains))
                {
                    executed = executed is null ? null : executed.Value + 1;
                    continue;
                }

                // Reading-based settlement needs no proof ids, at least one evidence id, and every
                // evidence id in the verified set. Without that set, no claim can land here.
                if (claim.ProofIds.Count == 0 &&
                    claim.SourceEvidenceIds.Count > 0 &&
                    verifiedSourceEvidenceIds is not null &&
                    claim.SourceEvidenceIds.All(verifiedSourceEvidenceIds.Contains))
                {
                    observational = observational is null ? null : observational.Value + 1;
                    continue;
                }

                unverified = unverified is null ? null : unverified.Value + 1;
            }
        }
        // Promoted counts only decided proofs with a non-blank Promoted value.
        return new ProofRunMetrics(
            latestAttemptByProofId.Length,
            decidedProofs.Count(proof => proof.Verdict == "holds"),
            decidedProofs.Count(proof => proof.Verdict == "refuted"),
            latestAttemptByProofId.Length - decidedProofs.Length,
            decidedProofs.Count(proof => !string.IsNullOrWhiteSpace(proof.Promoted)),
            executed,
            observational,
            unverified);
    }
}
