/*
 * Judges a run failure from report, diff and failure text with an LLM provider passed in on each
 * call, returning a RunFailureVerdict.
 */
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.Verification;

public interface IRunFailureJudge
{
    Task<RunFailureVerdict> JudgeAsync(
        string report,
        string diff,
        string failure,
        ILLMProvider provider,
        CancellationToken cancellationToken);
}
