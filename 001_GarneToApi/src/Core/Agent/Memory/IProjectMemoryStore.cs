/*
 * Loads project memory entries for a workspace root and applies operations to them.
 */
namespace GarneTo.Api.Core.Agent.Memory;

public interface IProjectMemoryStore
{
    IReadOnlyList<ProjectMemoryEntry> Load(string workspaceRoot);

    void Apply(string workspaceRoot, IReadOnlyList<ProjectMemoryOperation> operations);
}
