/*
 * From a turn, the current project memories and the request, asynchronously returns the memory
 * operations to apply.
 */
using GarneTo.Api.Contracts;

namespace GarneTo.Api.Core.Agent.Memory;

public interface IProjectMemoryKeeper
{
    Task<IReadOnlyList<ProjectMemoryOperation>> KeepAsync(
        ProjectMemoryTurn turn,
        IReadOnlyList<ProjectMemoryEntry> memories,
        AgentRequest request,
        CancellationToken cancellationToken);
}
