namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// The last npm-lifecycle layer (after <see cref="PreDependencyInstallRule"/> checks manifest versions
/// before install and <see cref="UnpinnedDependencyScrub"/> repins after). A dependency repair has
/// frequently been the only change that compiled, yet surfaced a package.json whose versions are kept
/// verbatim — because the edit ALSO made `npm install` re-resolve the committed package-lock.json and
/// the engine committed that churn too, silently dragging the project off a lockfile the resolution
/// check had green-lit.
///
/// When `npm install` rewrote package-lock.json but package.json came out byte-identical to what the
/// model wrote, the lockfile change is incidental install churn — the model didn't touch it — and is
/// reverted. When the model DID change the manifest, its lockfile work is theirs and is left alone.
/// </summary>
internal static class LockfileChurnGuard
{
    private const string ManifestName = "package.json";
    private const string LockName = "package-lock.json";

    /// <summary>
    /// Snapshot the manifest and lockfile so a later npm run can be judged against what the model
    /// actually wrote. Returns null when there is no manifest to guard.
    /// </summary>
    internal static Snapshot? Capture(string directory)
    {
        try
        {
            var manifestPath = Path.Combine(directory, ManifestName);
            if (!File.Exists(manifestPath))
            {
                return null;
            }

            var lockPath = Path.Combine(directory, LockName);
            return new Snapshot(manifestPath, File.ReadAllText(manifestPath),
                lockPath, File.Exists(lockPath) ? File.ReadAllText(lockPath) : null);
        }
        catch (Exception)
        {
            // An unreadable manifest or lockfile means no snapshot, which turns the later revert
            // into a no-op.
            return null;
        }
    }

    /// <summary>
    /// Restore the lockfile `npm install` rewrote when it left package.json untouched. Returns true when
    /// it reverted.
    /// </summary>
    internal static bool RevertIncidentalChurn(Snapshot? snapshot)
    {
        // Nothing to compare against when the capture failed or there was no manifest, and with no
        // lockfile before install there is nothing to restore, so a freshly created lockfile is
        // kept.
        if (snapshot?.Manifest is null || snapshot.Lock is null)
        {
            return false;
        }

        try
        {
            // The model's manifest must survive verbatim. npm rewriting package.json (dedupe of an
            // existing entry) is still a content change the model is accountable for.
            if (!File.Exists(snapshot.ManifestPath)
                || !string.Equals(File.ReadAllText(snapshot.ManifestPath), snapshot.Manifest, StringComparison.Ordinal))
            {
                return false;
            }

            if (!File.Exists(snapshot.LockPath))
            {
                return false;
            }

            // Comparison is ordinal and byte-for-byte: even whitespace or key-order churn counts
            // as a rewrite and is reverted.
            var afterInstall = File.ReadAllText(snapshot.LockPath);
            if (string.Equals(afterInstall, snapshot.Lock, StringComparison.Ordinal))
            {
                return false;
            }

            // Writes back the exact pre-install text, so the lockfile returns to what the
            // resolution check saw.
            File.WriteAllText(snapshot.LockPath, snapshot.Lock);
            return true;
        }
        catch (Exception)
        {
            // Any I/O failure leaves the tree as npm left it and reports no revert.
            return false;
        }
    }

    /// <summary>
    /// Lock is null when no lockfile existed at capture time; Manifest is the model's text read
    /// before npm ran.
    /// </summary>
    internal sealed record Snapshot(string ManifestPath, string Manifest, string LockPath, string? Lock);
}
