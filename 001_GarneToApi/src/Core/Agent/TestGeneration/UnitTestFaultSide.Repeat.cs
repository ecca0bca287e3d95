namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Which side of a failing test the failure belongs to, in the author's own judgement.
///
/// The thorough tier names witnesses — everything the test asserts or blames
/// rather than only what it calls — so the judgement has to be made per witness, not once
/// per test. A bad assertion under a passing act and an exception lost inside a stubbed
/// adapter can be in the same test, and neither judgement is the other's.
///
/// <see cref="Environment"/> is the third answer. Without it a failure the model could not
/// place on either side read as the test being wrong, and authoring a replacement converges
/// on nothing — the author tells the drafter that <c>require</c> is undefined, who adds a
/// declaration the reported failure never mentioned, so every repair passed until the
/// repair cap. A model that does not know names <see cref="Test"/>, which keeps today's
/// handling exactly; an answer it cannot name is never read as a repairable fault.
/// </summary>
public enum UnitTestFaultSide
{
    /// <summary>
    /// The test itself is wrong; also the answer a model gives when it does not know.
    /// </summary>
    Test,
    Code,
    /// <summary>
    /// The failure comes from neither side, so it is never repaired as a test fault.
    /// </summary>
    Environment
}
