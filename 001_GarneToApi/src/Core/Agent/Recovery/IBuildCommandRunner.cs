/*
 * Runs a build check in a workspace root and returns its outcome.
 */
namespace GarneTo.Api.Core.Agent.Recovery;

public interface IBuildCommandRunner
{
    Task<BuildCommandOutcome> RunAsync(
        BuildCheck check,
        string workspaceRoot,
        CancellationToken cancellationToken = default);
}
