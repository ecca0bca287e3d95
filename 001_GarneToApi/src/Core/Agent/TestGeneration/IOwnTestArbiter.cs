using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Planning;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Called when a scenario test fails on a task that edits code: does the new
/// test contradict what this task set out to do, or what is left of behaviour a test
/// already pinned?
///
/// An own test fails exactly where a regression happens, so "the failing test must not be
/// changed" alone would make this gate refuse every repair it exists to find. But "change
/// it as much as you like" is the other way out, and a mistaken test would then be
/// approved silently where the cap used to force it before a person. So the answer is a
/// decision, not a form this gate then obeys for itself — and it reports what changed,
/// because a test rewritten above a diff nobody re-authors is how mistakes keep what a
/// person signed.
/// </summary>
public interface IOwnTestArbiter
{
    /// <summary>
    /// Returns a decision on which side is at fault, not a rewritten test; the caller must act on
    /// it.
    /// </summary>
    Task<OwnTestVerdict> ArbitrateAsync(
        string report,
        string patchedCode,
        ScenarioTest test,
        string failure,
        ILLMProvider provider,
        CancellationToken cancellationToken);
}

/// <summary>
/// Unknown means the arbiter could not place the failure on either side.
/// </summary>
public enum OwnTestSide
{
    Unknown,
    Test,
    Code
}
