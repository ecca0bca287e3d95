namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// The red gate's conclusion for one new test, kept apart from the test's own text and
/// from whether anything ran.
///
/// <see cref="RedFailureVerdict.Trusted"/> carried both the model's judgement that the
/// failure did not belong to this task and whether a run produced anything to judge, and
/// the pass path had to ask <see cref="RedFailureVerdict.Ran"/> on its own to keep the
/// second out of the first. An adjective does not remember to ask. Which explanation each
/// reader then gave a denied command was not remembered either — the panel said
/// "environment limitation" while the notice and the text said that no runner is
/// configured, for the same condition.
/// </summary>
public enum RedGateOutcome
{
    /// <summary>The test failed, as a new test should before the change.</summary>
    FailedAsExpected,

    /// <summary>It passed, so it was not the new failing test the scenario asked for.</summary>
    PassedUnexpectedly,

    /// <summary>
    /// Nothing ran — except a boolean that looked like the judgement. Covers a compile
    /// the model's own text says did not happen, a file that was never written, and no
    /// named command, where the honest account is that nothing exists here
    /// to run it with.
    /// </summary>
    CouldNotRun,

    /// <summary>No test runner is configured for this project shape.</summary>
    NoTestSetup,

    /// <summary>
    /// The author declined to name a test, which is a different reader-facing account from a
    /// refusal.
    /// </summary>
    Declined,

    /// <summary>
    /// Read-only planning refused to create the test at all — the draft
    /// exists in the report and nowhere in the workspace. Before this outcome this case
    /// reached <see cref="RedGateOutcome.CouldNotRun"/>, and the notice said writing it
    /// had "stopped".
    /// </summary>
    Refused,

    /// <summary>
    /// The author ran and the workspace refused to take its files — not a
    /// plan that was declined, so not <see cref="RedGateOutcome.Refused"/>. Both used to
    /// reach <c>CouldNotRun</c>, which the notice rendered identically to nothing having
    /// been attempted.
    /// </summary>
    WriteDenied,

    /// <summary>
    /// Files were written and the project's own build failed. Which build
    /// is part of the wording: an MSBuild compile error's CS-and-paren shapes do not occur
    /// for the TypeScript build the web family gets, so one sentence narrated
    /// the project to compile with a file named for it even when the failure was a parse
    /// error.
    /// </summary>
    DidNotCompile,

    /// <summary>
    /// The runner ran it and the failure is real, but what it complains about is not what
    /// this task behaves this way for — <see cref="RedFailureVerdict.Trusted"/> declined.
    /// This case reached <see cref="RedGateOutcome.CouldNotRun"/> when the
    /// outcome was the boolean and the boolean turned out to be the judgement rather than
    /// the run, so the notice read that nothing had run while every field it copied
    /// recorded that it had.
    /// </summary>
    FailedForAnotherReason,
}

/// <summary>
/// The failure places the red-failure judgement reads, named once.
///
/// The wording families joined from these were independently written — the JS
/// family's sentence carries each value inside backticks (running `{0}`), the
/// .NET family's carries them bare (running {0}) — and a third copy of the set
/// would not change either of those shapes.
/// </summary>
public static class RedFailurePlaces
{
    /// <summary>
    /// Failing before the action is what a new test is supposed to do; the other two
    /// places are not it, and a run that allows all three cannot say which one
    /// happened.
    /// </summary>
    public const string Setup = "setup";

    /// <summary>
    /// The test failed after setup but before the action, the place a new test is expected to fail.
    /// </summary>
    public const string BeforeTheAction = "beforeTheAction";

    /// <summary>
    /// The test failed after the action ran, which is not where a new test should fail.
    /// </summary>
    public const string AfterTheAction = "afterTheAction";
}
