/*
 * Keeps deployment bundles for thirty minutes in a thread-safe in-memory map keyed by a random id,
 * along with the workspace and source path each came from. Add prunes expired entries before
 * storing. Get expires entries lazily and also hides entries whose zip file is gone. Remove, Prune
 * and Dispose delete the bundle file together with its entry.
 */
using System.Collections.Concurrent;

namespace GarneTo.Api.Core.Deployments;

public sealed class DeploymentBundleStore(
    TimeProvider clock,
    ILogger<DeploymentBundleStore> logger) : IDisposable
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);

    private readonly ConcurrentDictionary<string, StoredBundle> _bundles =
        new(StringComparer.Ordinal);

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "garneto-deploy-bundles");

    public string Add(StaticBundle bundle, string workspaceRoot, string sourceRelativePath)
    {
        Prune();
        var id = Guid.NewGuid().ToString("n");
        _bundles[id] = new(bundle, workspaceRoot, sourceRelativePath, clock.GetUtcNow());
        return id;
    }

    public StoredBundle? Get(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || !_bundles.TryGetValue(id, out var stored))
            return null;
        // For example, an entry created at 10:00 and read at 10:31 is 31 minutes old, which is
        // over the limit, so it is removed and its file deleted.
        if (clock.GetUtcNow() - stored.CreatedAt > Lifetime)
        {
            Remove(id);
            return null;
        }
        // A missing file yields null but leaves the entry in place until it expires or is pruned.
        return File.Exists(stored.Bundle.Path) ? stored : null;
    }

    public void Remove(string id)
    {
        if (_bundles.TryRemove(id, out var stored))
            TryDelete(stored.Bundle.Path);
    }

    /// <summary>Drops bundles past their lifetime so abandoned uploads do not pile up.</summary>
    private void Prune()
    {
        var cutoff = clock.GetUtcNow() - Lifetime;
        foreach (var (id, stored) in _bundles)
        {
            // Prune keeps entries exactly at the cutoff, and Get keeps entries exactly thirty
            // minutes old, so the two agree on the boundary.
            if (stored.CreatedAt < cutoff) Remove(id);
        }
    }

    private void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception error)
        {
            logger.LogDebug(error, "Could not delete deployment bundle {Path}.", path);
        }
    }

    public void Dispose()
    {
        foreach (var id in _bundles.Keys) Remove(id);
    }
}

public sealed record StoredBundle(
    StaticBundle Bundle,
    string WorkspaceRoot,
    string SourceRelativePath,
    DateTimeOffset CreatedAt);
