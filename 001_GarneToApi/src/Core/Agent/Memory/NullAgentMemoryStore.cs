/*
 * No-op IAgentMemoryStore: loads no facts and ignores saves, removals and clears, keeping memory
 * process-only.
 */
namespace GarneTo.Api.Core.Agent.Memory;

public sealed class NullAgentMemoryStore : IAgentMemoryStore
{
    public static readonly NullAgentMemoryStore Instance = new();

    public IReadOnlyList<AgentMemoryFact> LoadAll() => Array.Empty<AgentMemoryFact>();

    public void Save(AgentMemoryFact fact) { }

    public void Remove(string key) { }

    public void Clear() { }
}
