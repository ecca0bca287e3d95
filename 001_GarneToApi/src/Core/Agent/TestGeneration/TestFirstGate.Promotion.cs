namespace GarneTo.Api.Core.Agent.TestGeneration;

// Promotion: a red test this gate established is offered as a regression test for the code it
// covered, tried once more on the original code, and finalized only for what was offered.
public sealed partial class TestFirstGate
{
    /// <summary>The red tests established here, by the code they were written against.</summary>
    private readonly List<(string? CodeUnderTest, ScenarioTest Test)> _established = [];

    /// <summary>The open offer of each replayed command, by its replay key.</summary>
    private readonly Dictionary<string, RegressionTestPromotion> _offers = new(StringComparer.Ordinal);

    /// <summary>
    /// Offers the red tests established for <paramref name="scope"/> as regression tests. The offer
    /// is accepted only when the user permits it, a suite is available and the command can be
    /// replayed; it is kept under the replay key with the patch and suite it was made for.
    /// </summary>
    public RegressionTestPromotion Offer(string? replayCommandKey, bool permitted, string claim, string? scope,
        string patchHash, string suiteSignature, bool suiteAvailable)
    {
        var candidates = _established
            .Where(item => item.CodeUnderTest is not null && scope is not null &&
                item.CodeUnderTest.Replace('\\', '/') == scope.Replace('\\', '/'))
            .Select(item => item.Test)
            .ToArray();
        var accepted = permitted && suiteAvailable && !string.IsNullOrWhiteSpace(replayCommandKey);
        var offer = new RegressionTestPromotion(Guid.NewGuid().ToString("N"),
            accepted ? RegressionTestPromotionState.Offered : RegressionTestPromotionState.Declined,
            candidates, claim, patchHash, suiteSignature);
        if (accepted) _offers[replayCommandKey!] = offer;
        return offer;
    }

    /// <summary>
    /// Runs <paramref name="test"/> on the original code once <paramref name="approve"/> allows it.
    /// "confirmed" when it failed there, "passed" when it did not, "notRun" when the run gave no
    /// verdict, "declined" when it was not allowed.
    /// </summary>
    public async Task<RedFailAttempt> TryRedFailAsync(ScenarioTest test, CancellationToken cancellationToken,
        Func<ScenarioTest, CancellationToken, Task<bool>> approve, Func<TargetedTestRun> run)
    {
        if (!await approve(test, cancellationToken).ConfigureAwait(false))
            return new RedFailAttempt("declined", 0, string.Empty);
        var result = run();
        return new RedFailAttempt(result.Outcome switch
        {
            TestSuiteOutcome.Failed => "confirmed",
            TestSuiteOutcome.Passed => "passed",
            _ => "notRun",
        }, result.ExitCode, result.Text);
    }

    /// <summary>
    /// Completes the offer <paramref name="offerId"/> of a replayed command. It is finalized only when
    /// the promotion passed and the suite and patch are those it was offered for; otherwise it fails.
    /// An unknown offer comes back declined.
    /// </summary>
    public RegressionTestPromotion MarkComplete(string? replayCommandKey, string offerId, string certificate,
        string testPath, string testHash, string suiteSignature, string patchHash, string status, RedFailureEvidence evidence)
    {
        if (string.IsNullOrWhiteSpace(replayCommandKey) || !_offers.TryGetValue(replayCommandKey, out var offer) ||
            offer.Id != offerId || offer.State != RegressionTestPromotionState.Offered)
            return new RegressionTestPromotion(offerId, RegressionTestPromotionState.Declined, [], string.Empty, patchHash, suiteSignature);
        var finalized = status == "promotionPassed" && offer.SuiteSignature == suiteSignature && offer.PatchHash == patchHash;
        return _offers[replayCommandKey] = offer with
        {
            State = finalized ? RegressionTestPromotionState.Finalized : RegressionTestPromotionState.Failed,
            Certificate = certificate, TestPath = testPath, TestHash = testHash, Status = status, Evidence = evidence,
        };
    }
}

public enum RegressionTestPromotionState
{
    Offered,
    Declined,
    Finalized,
    Failed,
}

/// <summary>
/// A regression-test promotion: the offer (its candidates, and the claim, patch and suite it was made
/// for) and, once completed, what was promoted and why.
/// </summary>
public sealed record RegressionTestPromotion(string Id, RegressionTestPromotionState State,
    IReadOnlyList<ScenarioTest> Candidates, string Claim, string PatchHash, string SuiteSignature)
{
    public bool Accepted => State == RegressionTestPromotionState.Offered;

    public string? Certificate { get; init; }

    public string? TestPath { get; init; }

    public string? TestHash { get; init; }

    public string? Status { get; init; }

    public RedFailureEvidence? Evidence { get; init; }
}

/// <summary>How a test ran on the original code: "confirmed", "passed", "notRun" or "declined".</summary>
public sealed record RedFailAttempt(string State, int ExitCode, string Text);

/// <summary>The red run a promotion rests on: its suite, exit code, and the length and hash of its output.</summary>
public sealed record RedFailureEvidence(string SuiteSignature, int ExitCode, int OutputLength, string OutputHash);
