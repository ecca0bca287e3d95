using GarneTo.Api.Core.Agent.Planning;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Called when a discovered suite's own test exits non-zero after a behaviour change:
/// does the failure say the behaviour broke, or that the checked-in
/// expectation was written against behaviour this task changes?
///
/// The answer is not a form this gate obeys for itself. "Repair the test" alone would
/// make it a pass-everything switch — any red existing test is an expectation a correct
/// change just made stale — so the decision stays with the person, and the disposition
/// carries the side that was at fault.
/// </summary>
public interface ISuiteRepair
{
    /// <summary>
    /// Says which side was at fault and leaves the decision to the person.
    /// </summary>
    Task<SuiteRepairAdvice> AdviseAsync(
        DeclaredTestSuite suite,
        string testPath,
        string runOutput,
        ILLMProvider provider,
        CancellationToken cancellationToken);
}
