/*
 * Per-workspace cache of file graph artifacts, addressed by workspace key, file key and
 * modification ticks; Prune receives the workspace's current file keys, and the artifact type is
 * nested in RepositoryIndexService.
 */
namespace GarneTo.Api.Core.Repository;

public interface IRepositoryIndexCache
{
    RepositoryIndexService.RepositoryIndexedFileGraphArtifact? TryGet(string workspaceKey, string fileKey, long mtimeTicks);

    void Put(
        string workspaceKey,
        string fileKey,
        long mtimeTicks,
        RepositoryIndexService.RepositoryIndexedFileGraphArtifact artifact);

    void Prune(string workspaceKey, IReadOnlyCollection<string> currentFileKeys);
}
