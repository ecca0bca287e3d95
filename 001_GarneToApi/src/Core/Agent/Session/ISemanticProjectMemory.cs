/*
 * Project memory per workspace. It reads and saves file and architecture summaries, and returns a
 * semantic slice for a query, 20 results by default. It also exposes repository and workspace
 * index snapshots, file discovery and planning-file resolution.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Workspace;

namespace GarneTo.Api.Core.Agent.Session;

public interface ISemanticProjectMemory
{
    SemanticMemorySlice GetSlice(string workspaceRoot, string query, int maxResults = 20);
    PersistedArchitectureSummary? GetArchitectureSummary(string workspaceRoot);
    PersistedFileSummary? GetFileSummary(string workspaceRoot, string filePath);
    void SaveFileSummary(string workspaceRoot, PersistedFileSummary summary);
    void SaveArchitectureSummary(string workspaceRoot, PersistedArchitectureSummary summary);
    /// <summary>
    /// Unlike the summary methods, the repository snapshot, file discovery and planning-file
    /// resolution take no workspace root.
    /// </summary>
    RepositoryIndexSnapshot GetRepositorySnapshot();
    WorkspaceIndex GetWorkspaceIndex(string workspaceRoot, CancellationToken cancellationToken = default);
    IReadOnlyList<FileDiscoveryMatch> DiscoverFiles(string prompt, int maxResults);
    IReadOnlyList<string> ResolvePlanningFiles(string objective, IReadOnlyList<string> scopedFiles, int maxResults);
}
