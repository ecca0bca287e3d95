/*
 * Implements the intelligence state interface with methods that keep nothing. Every setter and
 * recorder discards its arguments, every getter returns an empty list or a fresh default object,
 * and every TryGet method reports a miss. As a result, callers recompute whatever they would
 * otherwise have cached. The constructor is private, so the shared Instance is the only way to
 * obtain it.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// No-op intelligence state: nothing is cached and every lookup misses.
/// </summary>
public sealed class NullWorkspaceIntelligenceStateService : IWorkspaceIntelligenceStateService
{
    /// <summary>
    /// A single shared instance is enough because the class holds no fields or per-session data.
    /// </summary>
    public static readonly NullWorkspaceIntelligenceStateService Instance = new();

    private NullWorkspaceIntelligenceStateService()
    {
    }

    public void SynchronizeRepositoryState(string sessionId)
    {
    }

    public IReadOnlyList<WorkspaceDiagnostic> GetDiagnostics(string sessionId)
    {
        return [];
    }

    public void UpdateDiagnostics(string sessionId, IReadOnlyList<WorkspaceDiagnostic> diagnostics)
    {
    }

    public bool TryGetRepositoryGraphScope(string sessionId, string cacheKey, out IReadOnlyList<string> scopedFiles)
    {
        scopedFiles = [];
        return false;
    }

    public void SetRepositoryGraphScope(string sessionId, string cacheKey, IReadOnlyList<string> scopedFiles)
    {
    }

    public bool TryGetResolvedScope(string sessionId, string cacheKey, out AgentScopeDecision? decision)
    {
        // Although the call reports a miss, it hands back a new default decision rather than null,
        // so a caller that reads the out value without checking the result still gets an object;
        // the impact and usage lookups below behave the same way.
        decision = new AgentScopeDecision();
        return false;
    }

    public void SetResolvedScope(string sessionId, string cacheKey, AgentScopeDecision decision)
    {
    }

    public bool TryGetImpactCache(string sessionId, string cacheKey, out WorkspaceImpactCacheEntry? cacheEntry)
    {
        cacheEntry = new WorkspaceImpactCacheEntry();
        return false;
    }

    public void SetImpactCache(string sessionId, string cacheKey, WorkspaceImpactCacheEntry cacheEntry)
    {
    }

    public bool TryGetUsageSearchCache(string sessionId, string cacheKey, out UsageSearchResult? result)
    {
        result = new UsageSearchResult();
        return false;
    }

    public void SetUsageSearchCache(string sessionId, string cacheKey, UsageSearchResult result)
    {
    }

    public IReadOnlyList<string> GetLatestImpactedFiles(string sessionId)
    {
        return [];
    }

    public void SetLatestImpactedFiles(string sessionId, IReadOnlyList<string> files)
    {
    }

    public WorkspaceRunContext? GetCurrentRunContext(string sessionId)
    {
        // Each call builds a new default context, so the result is never null, and changes made to
        // it are not seen by later calls.
        return new WorkspaceRunContext();
    }

    public void SetCurrentRunContext(string sessionId, WorkspaceRunContext context)
    {
    }

    /// <summary>
    /// The approval, rejection and regeneration records below drop their file lists and reasons
    /// without storing them.
    /// </summary>
    public void RecordApprovedFiles(string sessionId, IReadOnlyList<string> files)
    {
    }

    public void RecordRejectedEdit(string sessionId, string file, string reason)
    {
    }

    public void RecordRegeneratedEdit(string sessionId, string file, string reason)
    {
    }
}
