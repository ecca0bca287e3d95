using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.TestGeneration;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// What a red test was judged to be: the assertion that tells the behaviour apart, why it is the
/// right test, whether it failed and fails on the original code, the launch operation (method,
/// document, span index and count) and launch source (test path, content digest) it derives from,
/// whether it uses the source alone (no guessed values) and whether it covers the current source.
/// </summary>
public sealed record RedTestJudgement(
    string DistinguishingAssertion,
    string Why,
    bool UsedToFail,
    bool FailsOnOriginalCode,
    (string Method, int Document, int SpanIndex, int SpanCount) DerivedFromLaunchTarget,
    bool UsesSourceOnly,
    (string TestPath, string LaunchDigest) DerivedFromLaunchSource,
    bool CoversCurrentCompleteSourceOperation);

/// <summary>
/// The run a fix proof is verified for: the workspace root, session, task, actor and client request,
/// the user's input, the proof's scope and claim, the proposed changes, the red test's judgement and
/// the judge that made it.
/// </summary>
public sealed record FixProofInput(
    string Root,
    string? SessionId,
    string TaskId,
    string? Actor,
    string ClientRequestId,
    string Input,
    string? Scope,
    string Claim,
    IReadOnlyList<(string Path, string Content)> Changes,
    RedTestJudgement Judgement,
    IRedFailureJudge Judge);

/// <summary>
/// Whether the proof holds now, how sure that is ("high" or "inconclusive"), and its state with a
/// reason.
/// </summary>
public sealed record FixProofVerification(bool ProvenNow, string Confidence, string State, string Why);

/// <summary>
/// Verifies a fix proof stated as evidence against what was run: the red test must be judged sound,
/// the stated evidence must be the evidence there is, and the repeated run must fail again on the
/// same original code. A repeat that gave no verdict, or changes the repeat did not run with, leave
/// it inconclusive.
/// </summary>
public sealed class FixProofVerifier
{
    public Task<FixProofVerification> VerifyAsync(ProofStep proof, FixProof claimed, FixProofInput input,
        CancellationToken cancellationToken, TargetedTestRun repeat, DeclaredTestSuite suite)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var judgement = input.Judgement;
        FixProofVerification result;
        if (repeat.Outcome is not (TestSuiteOutcome.Passed or TestSuiteOutcome.Failed))
            result = new(false, "inconclusive", "repeatDidNotRun", $"The repeat of {claimed.DistinguishingCheck} in {suite.Framework} gave no verdict.");
        else if (input.Changes.Count > 0)
            result = new(false, "inconclusive", "changesNotRepeated", "The repeat ran on the original code, so it says nothing of the proposed changes.");
        else if (!judgement.UsedToFail || !judgement.FailsOnOriginalCode || !judgement.UsesSourceOnly ||
            !judgement.CoversCurrentCompleteSourceOperation || claimed.DistinguishingCheck != judgement.DerivedFromLaunchSource.TestPath ||
            proof.Claim != input.Claim || proof.Scope != input.Scope)
            result = new(false, "high", "judgementUnsound", "The red test's judgement does not support the proof of " + proof.Id + ".");
        else if (claimed is not { CausalityEvidence: "originalRefuted", RepeatedCheck: "repeated", BehaviourPreservationEvidence: "repeatPassed" })
            result = new(false, "high", "evidenceUnsupported", "The stated evidence is not what was run.");
        else if (repeat.ExitCode == 0)
            result = new(false, "high", "notRepeatable", $"{claimed.DistinguishingCheck} passed when repeated on the original code.");
        else
            result = new(true, "high", "proven", $"{claimed.DistinguishingCheck} fails on the original code, again when repeated.");
        return Task.FromResult(result);
    }
}
