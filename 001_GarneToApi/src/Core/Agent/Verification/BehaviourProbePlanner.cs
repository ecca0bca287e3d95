/*
 * Declares two probe contracts: CreateAsync builds an app scenario from a probe input, request and
 * mode string, and Discover lists probe runtimes for a workspace's source files.
 */
using GarneTo.Api.Contracts;

namespace GarneTo.Api.Core.Agent.Verification;

public interface IAppScenarioAuthor
{
    Task<AppScenarioAuthorResult> CreateAsync(
        BehaviourProbeInput input,
        AgentRequest request,
        string mode,
        CancellationToken token);
}

public interface IBehaviourProbeRuntimeCatalog
{
    IReadOnlyList<ProbeRuntime> Discover(string workspaceRoot, IReadOnlyList<string> sourceFiles);
}
