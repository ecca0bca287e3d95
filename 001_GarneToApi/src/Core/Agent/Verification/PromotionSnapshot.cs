/*
 * Gives the promotion, instance and browser proofs one way to fingerprint text, a set of proposed
 * changes, or a whole scratch copy, and one path check that they share. Hash, PatchHash and
 * Capture all use SHA-256 as uppercase hex, so their results compare directly. Capture calls
 * SafeTarget on each listed file, so a snapshot fails rather than reading through a link or
 * outside the root.
 */
namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>Hashes and safe paths the promotion, instance and browser proofs share.</summary>
internal static class PromotionSnapshot
{
    internal static string Hash(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Sorting by path before serialising makes the same set of changes hash the same in any order;
    /// changes to one path keep their given order.
    /// </summary>
    internal static string PatchHash(IReadOnlyList<ProbePromotionChange> changes) => Hash(System.Text.Json.JsonSerializer.Serialize(
        changes.OrderBy(change => change.TargetPath, StringComparer.Ordinal)));
    internal static System.Collections.Immutable.ImmutableDictionary<string, string> Capture(IProbeExecutionWorkspace copy)
    {
        var builder = System.Collections.Immutable.ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
        // The file count is checked before reading anything; later the running byte total is
        // capped at 268,435,456 bytes (256 MiB) across all files.
        long bytes = 0; if (copy.SourceFiles.Count > 20000) throw new InvalidDataException("promotionSnapshotLimit");
        foreach (var path in copy.SourceFiles)
        {
            if (!SafeTarget(copy.Root, path, out var full) || !File.Exists(full))
                throw new InvalidDataException("promotionSnapshotUnavailable");
            bytes += new FileInfo(full).Length; if (bytes > 268_435_456) throw new InvalidDataException("promotionSnapshotLimit");
            // Keys use forward slashes, so a Windows-style listed path and its slash form land on
            // one key.
            using var stream = File.OpenRead(full); builder[path.Replace('\\', '/')] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
        }
        return builder.ToImmutable();
    }
    internal static bool SafeTarget(string root, string relative, out string full)
    {
        full = Path.GetFullPath(Path.Combine(root, relative));
        // The root keeps exactly one trailing separator, so "/w" accepts "/w/a" but not "/wx/a".
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (Path.IsPathRooted(relative) || !full.StartsWith(rootFull, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return false;
        // Walks up from the target to just below the root, so for root "/w" and "/w/a/b.txt" it
        // checks "/w/a/b.txt" and "/w/a" and stops at "/w". Any existing link on the way rejects
        // the path; the root itself is not checked.
        for (var path = full; path is not null && path.Length >= rootFull.Length; path = Path.GetDirectoryName(path))
            if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
        return true;
    }
}
