using GarneTo.Api.Contracts;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// Judges whether build failures come from the requested changes.
/// </summary>
public interface IBuildFailureCauseJudge
{
    /// <summary>
    /// Both tuple lists are unnamed pairs. Callers and implementations must agree on what each
    /// position holds.
    /// </summary>
    Task<BuildFailureCauseVerdict> JudgeAsync(
        string request,
        IReadOnlyList<(string, string)> changes,
        IReadOnlyList<(string, IReadOnlyList<string>)> failures,
        AgentRequest agentRequest,
        CancellationToken cancellationToken);
}
