namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Finds buildable units under a (possibly multi-stack) workspace. A monorepo
/// has the Docker/build marker (docker-compose.yml, package.json,
/// backend/pom.xml, …) NESTED in subdirectories — a root-only check missed it,
/// so validation degraded to "suggested" and a clean, non-compiling build
/// passed. Returned unit paths are workspace-relative with '/' separators,
/// solution/project files preferred over per-package markers.
/// </summary>
public static class BuildUnitDiscovery
{
    // Skipping these keeps the walk fast — node_modules alone is thousands of
    // package directories and never holds an authored marker.
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", "bin", "obj", "dist", "build", "out", ".git", ".vs", ".idea",
        ".next", "coverage", "packages", "vendor", "target", "__pycache__", ".venv",
        "venv", ".gradle",
    };

    private static readonly HashSet<string> MarkerFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "package.json", "pom.xml", "build.gradle", "build.gradle.kts", "go.mod",
        "Cargo.toml", "pyproject.toml", "docker-compose.yml", "docker-compose.yaml",
        "compose.yml", "compose.yaml",
    };

    public static List<string> Discover(string workspaceRoot, int maxDepth)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
            return new List<string>();

        var rootFull = Path.GetFullPath(workspaceRoot);
        // A negative maxDepth is clamped to 0 so the walk still reads the root.
        var depthCeiling = Math.Max(0, maxDepth);
        var solutions = new List<string>();
        var projects = new List<string>();
        var others = new List<string>();

        void Walk(string dir, int depth)
        {
            IEnumerable<string> entries;
            // An unreadable directory is skipped silently, so discovery returns whatever it can
            // reach instead of failing.
            try { entries = Directory.EnumerateFileSystemEntries(dir); }
            catch { return; }
            foreach (var entry in entries)
            {
                if (Directory.Exists(entry))
                {
                    // Directories at the ceiling are not entered, but files there still count. A
                    // maxDepth of 0 scans only the root's own files.
                    if (depth >= depthCeiling)
                        continue;
                    var name = Path.GetFileName(entry);
                    // Any dot-prefixed directory is skipped, whether or not SkipDirs lists it.
                    if (string.IsNullOrEmpty(name) || name.StartsWith('.') || SkipDirs.Contains(name))
                        continue;
                    Walk(entry, depth + 1);
                    continue;
                }

                var file = Path.GetFileName(entry);
                var rel = ToWorkspaceRelative(rootFull, entry);
                // Paths outside the root, and the root itself, produce no unit.
                if (rel is null)
                    continue;
                if (file.EndsWith(".sln", StringComparison.OrdinalIgnoreCase)) solutions.Add(rel);
                else if (file.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)) projects.Add(rel);
                else if (MarkerFileNames.Contains(file)) others.Add(rel);
            }
        }

        Walk(rootFull, 0);

        // A solution builds its projects — when one exists it is the unit, not
        // every individual .csproj inside it.
        var ranked = new List<string>();
        // A solution replaces every .csproj rather than joining them, while the other markers are
        // always appended. For example, a.sln, x/y.csproj and web/package.json give [a.sln,
        // web/package.json].
        ranked.AddRange(solutions.Count > 0 ? solutions : projects);
        ranked.AddRange(others);
        // Dedup ignores case, so the same path found with different casing is returned once, in
        // the position where it first appeared.
        return ranked.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// True when a workspace package.json marker has no node_modules directory
    /// beside it.
    /// </summary>
    public static bool NpmDependenciesMissing(string workspaceRoot, IEnumerable<string> markers)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
            return false;
        var rootFull = Path.GetFullPath(workspaceRoot);
        // An empty marker list, or one with no package.json entries, yields false. The first
        // package.json missing node_modules returns true at once.
        foreach (var marker in markers)
        {
            if (!string.Equals(Path.GetFileName(marker), "package.json", StringComparison.OrdinalIgnoreCase))
                continue;
            // Markers use '/' separators, which are converted so the directory can be resolved on
            // the host.
            var dir = Path.GetDirectoryName(Path.Combine(rootFull, marker.Replace('/', Path.DirectorySeparatorChar)));
            if (dir is not null && !Directory.Exists(Path.Combine(dir, "node_modules")))
                return true;
        }

        return false;
    }

    private static string? ToWorkspaceRelative(string rootFull, string fullPath)
    {
        try
        {
            var full = Path.GetFullPath(fullPath);
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                return null;
            var rel = Path.GetRelativePath(rootFull, full).Replace('\\', '/').TrimStart('/');
            // "." is what GetRelativePath returns for the root itself. That is never a unit.
            return string.IsNullOrEmpty(rel) || rel == "." ? null : rel;
        }
        catch
        {
            return null;
        }
    }
}
