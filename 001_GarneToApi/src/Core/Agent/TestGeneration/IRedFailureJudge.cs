using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Planning;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Reads the unedited failure of a new test before any code is changed,
/// because an exit code is not what the gate is asking about — it is asking whether the
/// failure belongs to the behaviour the task changes, and a test can break for some other
/// reason entirely: a fixture setup throws, a pattern matches nothing, a missing element
/// yields NaN. An unrelated red is refused even though the runner did its job; a crash that
/// says something about the behaviour is due the same steer a failure is.
/// </summary>
public interface IRedFailureJudge
{
    /// <summary>
    /// Judges whether the unedited failure belongs to the task's behaviour, before any code
    /// changes.
    /// </summary>
    Task<RedFailureVerdict> JudgeAsync(
        string report,
        ScenarioTest test,
        string runOutput,
        ILLMProvider provider,
        CancellationToken cancellationToken);

    /// <summary>
    /// Judges whether a test promoted from a probe fails on the original code independently: by its
    /// own procedure, on the outcome the claim names. The verdict's Disposition carries the answer.
    /// </summary>
    Task<RedFailureVerdict> JudgeAsync(RedFailureJudgeInput input, CancellationToken cancellationToken);
}
