using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Planning;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Writes a scenario test for a behaviour.
///
/// The model writes a test the same way it would forge its own evidence privately,
/// so the result keeps only what does not depend on it having clapped:
/// <para>
/// • A compile the runner reports is taken — it is the step that cannot be argued with.<br/>
/// • Everything else it says about pass and fail is checked against the test's own
/// failure report, because "the test file contains compile and run
/// commands" used to stand in for "and they ran" in the very report the run writes.<br/>
/// • A test that reports red but says nothing intelligible does not hold one, rather
/// than holding one that merely sounds calmer.
/// </para>
/// </summary>
public interface IScenarioTestAuthor
{
    /// <summary>
    /// Only a runner-reported compile is taken as given; other pass and fail claims are checked
    /// against the test's own failure report.
    /// </summary>
    Task<ScenarioTest> WriteAsync(
        ScenarioTestRequest request,
        ILLMProvider provider,
        CancellationToken cancellationToken);
}
