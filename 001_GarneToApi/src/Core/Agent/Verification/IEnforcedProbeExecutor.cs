/*
 * Runs a build check inside a copy root; the two flags expose whether the executor blocks network
 * access and confines writes.
 */
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Verification;

public interface IEnforcedProbeExecutor
{
    bool BlocksNetwork { get; }

    bool ConfinesWrites { get; }

    Task<BuildCommandOutcome> RunAsync(BuildCheck command, string copyRoot, CancellationToken cancellationToken);
}
