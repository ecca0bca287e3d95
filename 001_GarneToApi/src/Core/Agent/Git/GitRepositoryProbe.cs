/*
 * Four git contracts: planning operations for an objective, rehearsing a list of commands and
 * checking whether a review still holds, verifying files after rehearsal, and reading repository
 * state with an optional fetch.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Git;

public interface IGitOperationPlanner
{
    Task<GitOperationPlan> PlanAsync(
        string objective,
        GitRepositoryContext context,
        CancellationToken cancellationToken = default);
}

public interface IGitPlanRehearsal
{
    Task<GitPlanReview> PrepareAsync(
        string root,
        string taskId,
        IReadOnlyList<GitPlannedCommand> commands,
        CancellationToken token);

    /// <summary>
    /// Takes a GitPlanReview such as PrepareAsync returns, and reports whether it still matches the
    /// repository at the root.
    /// </summary>
    Task<bool> IsCurrentAsync(
        string root,
        GitPlanReview review,
        CancellationToken token);
}

public interface IGitRehearsalChecks
{
    Task<ProofStep> VerifyAsync(
        string root,
        IReadOnlyList<string> files,
        CancellationToken token);
}

public interface IGitRepositoryProbe
{
    Task<GitRepositoryState> ReadAsync(
        string workspaceRoot,
        bool fetch,
        CancellationToken cancellationToken = default);
}
