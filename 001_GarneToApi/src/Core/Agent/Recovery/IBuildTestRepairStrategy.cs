/*
 * Tries a repair from a build or test recovery context, asynchronously.
 */
namespace GarneTo.Api.Core.Agent.Recovery;

public interface IBuildTestRepairStrategy
{
    Task<BuildTestRepairResult> TryRepairAsync(
        BuildTestRecoveryContext context,
        CancellationToken cancellationToken = default);
}
