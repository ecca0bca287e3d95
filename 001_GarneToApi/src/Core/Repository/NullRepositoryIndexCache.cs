/*
 * Implements the cache contract by storing nothing: every lookup misses with null, and Put and
 * Prune ignore their arguments.
 */
using System.Collections.Generic;

namespace GarneTo.Api.Core.Repository;

/// <summary>
/// No-op cache.
/// </summary>
public sealed class NullRepositoryIndexCache : IRepositoryIndexCache
{
    /// <summary>
    /// One shared instance is enough because the class holds no state.
    /// </summary>
    public static readonly NullRepositoryIndexCache Instance = new();

    public RepositoryIndexService.RepositoryIndexedFileGraphArtifact? TryGet(string workspaceKey, string fileKey, long mtimeTicks)
        => null;

    public void Put(string workspaceKey, string fileKey, long mtimeTicks, RepositoryIndexService.RepositoryIndexedFileGraphArtifact artifact)
    {
    }

    public void Prune(string workspaceKey, IReadOnlyCollection<string> currentFileKeys)
    {
    }
}
