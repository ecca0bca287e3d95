/*
 * Keeps per-session workspace state: diagnostics, repository graph scopes, resolved scope
 * decisions, impact and usage search caches, the latest impacted files, the current run context,
 * and records of edit outcomes. Each cache is a TryGet and Set pair keyed by session and a cache
 * key, so callers should read the out value only when TryGet returns true. Every member takes a
 * nullable session id except SynchronizeRepositoryState, which requires one.
 */
using System.Collections.Generic;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using Microsoft.Extensions.Options;

namespace GarneTo.Api.Core.Agent;

public interface IWorkspaceIntelligenceStateService
{
    void SynchronizeRepositoryState(string sessionId);

    IReadOnlyList<WorkspaceDiagnostic> GetDiagnostics(string? sessionId);

    void UpdateDiagnostics(string? sessionId, IReadOnlyList<WorkspaceDiagnostic> diagnostics);

    bool TryGetRepositoryGraphScope(string? sessionId, string cacheKey, out IReadOnlyList<string> scopedFiles);

    void SetRepositoryGraphScope(string? sessionId, string cacheKey, IReadOnlyList<string> scopedFiles);

    bool TryGetResolvedScope(
        string? sessionId,
        string cacheKey,
        out AgentScopeDecision decision);

    void SetResolvedScope(
        string? sessionId,
        string cacheKey,
        AgentScopeDecision decision);

    bool TryGetImpactCache(string? sessionId, string cacheKey, out WorkspaceImpactCacheEntry cacheEntry);

    void SetImpactCache(string? sessionId, string cacheKey, WorkspaceImpactCacheEntry cacheEntry);

    bool TryGetUsageSearchCache(string? sessionId, string cacheKey, out UsageSearchResult result);

    void SetUsageSearchCache(string? sessionId, string cacheKey, UsageSearchResult result);

    IReadOnlyList<string> GetLatestImpactedFiles(string? sessionId);

    void SetLatestImpactedFiles(string? sessionId, IReadOnlyList<string> files);

    WorkspaceRunContext GetCurrentRunContext(string? sessionId);

    void SetCurrentRunContext(string? sessionId, WorkspaceRunContext context);

    void RecordApprovedFiles(string? sessionId, IReadOnlyList<string> files);

    /// <summary>
    /// Rejected and regenerated edits each need a file and a reason, while approved files are
    /// recorded as a list with no reasons.
    /// </summary>
    void RecordRejectedEdit(string? sessionId, string file, string reason);

    void RecordRegeneratedEdit(string? sessionId, string file, string reason);
}
