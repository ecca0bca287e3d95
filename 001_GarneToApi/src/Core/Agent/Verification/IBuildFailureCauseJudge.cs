using GarneTo.Api.Contracts;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// Judges whether build failures come from the requested changes.
/// </summary>
public interface IBuildFailureCauseJudge
{
    /// <summary>
    /// Null when no verdict could be had.
    /// </summary>
    Task<BuildFailureCauseVerdict?> JudgeAsync(
        string request,
        IReadOnlyList<(string File, string Diff)> changes,
        IReadOnlyList<(string Check, IReadOnlyList<string> Issues)> failures,
        AgentRequest agentRequest,
        CancellationToken cancellationToken);
}
