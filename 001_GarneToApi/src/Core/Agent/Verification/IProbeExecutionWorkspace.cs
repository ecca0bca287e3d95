/*
 * Exposes a probe workspace's root path and the list of its source files.
 */
namespace GarneTo.Api.Core.Agent.Verification;

public interface IProbeExecutionWorkspace
{
    string Root { get; }

    IReadOnlyList<string> SourceFiles { get; }
}
