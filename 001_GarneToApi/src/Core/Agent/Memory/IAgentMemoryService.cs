/*
 * Two memory contracts: a service that stores, queries and evicts keyed facts together with their
 * source and confidence, and a store that loads, saves and removes those facts.
 */
namespace GarneTo.Api.Core.Agent.Memory;

public interface IAgentMemoryService
{
    /// <summary>
    /// Source commit and file hash default to null, and confidence defaults to 1.0.
    /// </summary>
    void Store(
        string key,
        string value,
        string category,
        string sourceTool,
        string sourceFile,
        string evidenceSnippet,
        string? sourceCommit = null,
        double confidence = 1.0,
        string? sourceFileHash = null);

    AgentMemoryFact? Retrieve(string key);

    IReadOnlyList<AgentMemoryFact> Query(AgentMemoryQuery query);

    bool Exists(string key);

    void Evict(string key);

    void EvictByCategory(string category);

    void Clear();

    int Count { get; }

    IReadOnlyList<string> GetExpiredCategories();
}

public interface IAgentMemoryStore
{
    IReadOnlyList<AgentMemoryFact> LoadAll();

    void Save(AgentMemoryFact fact);

    void Remove(string key);

    void Clear();
}
