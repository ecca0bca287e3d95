/*
 * Pairs a build-failure proof with its baseline report. A holds verdict proves the failure already
 * existed, refuted proves the change caused it, and any other verdict proves nothing.
 */
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Verification;

public sealed record BuildFailureProofResult(ProofStep Proof, ScaffoldVerificationReport Baseline)
{
    public string? ProvenCause => Proof.Verdict == "holds"
        ? BuildFailureCauseVerdict.Existing : Proof.Verdict == "refuted" ? BuildFailureCauseVerdict.Change : null;
}
