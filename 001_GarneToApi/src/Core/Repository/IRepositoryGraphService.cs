/*
 * Repository graph queries: a snapshot, prompt-based file discovery, and resolving planning files
 * for an objective from scoped files, each query taking maxResults.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Repository;

public interface IRepositoryGraphService
{
    RepositoryIndexSnapshot GetSnapshot();

    IReadOnlyList<FileDiscoveryMatch> Discover(string prompt, int maxResults);

    IReadOnlyList<string> ResolvePlanningFiles(string objective, IReadOnlyList<string> scopedFiles, int maxResults);
}
