using System.Collections.Concurrent;

namespace GarneTo.Api.Core.Agent.Workspace;

/// <summary>
/// Keeps the last index built for each workspace root and rebuilds it once it is older than
/// <see cref="MaxAge"/>. A root that does not exist has no index.
/// </summary>
public sealed class WorkspaceIndexStore
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(2);

    private readonly ConcurrentDictionary<string, WorkspaceIndex> _indexes = new(StringComparer.OrdinalIgnoreCase);
    private readonly WorkspaceIndexer _indexer;

    public WorkspaceIndexStore(WorkspaceIndexer? indexer = null)
    {
        _indexer = indexer ?? new WorkspaceIndexer();
    }

    public WorkspaceIndex? GetOrBuild(string workspaceRoot, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
        {
            return null;
        }

        var root = Path.GetFullPath(workspaceRoot);
        if (_indexes.TryGetValue(root, out var cached) && DateTimeOffset.UtcNow - cached.IndexedAtUtc < MaxAge)
        {
            return cached;
        }

        var index = _indexer.Build(root, cancellationToken);
        _indexes[root] = index;
        return index;
    }
}
