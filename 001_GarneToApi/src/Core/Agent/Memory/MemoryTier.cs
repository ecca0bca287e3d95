/*
 * Memory tiers, from the active working set down to cold archive.
 */
namespace GarneTo.Api.Core.Agent.Memory;

public enum MemoryTier
{
    ActiveWorkingSet,
    EpisodicSummary,
    SemanticMemory,
    ColdArchive,
}
