namespace GarneTo.Api.Core.Agent.CrossRepo;

/// <summary>
/// Finds the git repositories a "check / update all my repos" request refers to.
///
/// The phrase "my repos" means the workspace itself plus its immediate siblings
/// — exactly what a user means when they keep unrelated-but-related projects in
/// one parent folder. Scanning only immediate children (no recursion) keeps the
/// blast radius and the cost bounded and predictable.
/// </summary>
public static class SiblingRepoDiscovery
{
    /// <summary>Upper bound on the number of repositories collected.</summary>
    private const int MaxRepos = 40;

    /// <summary>
    /// Returns the workspace's own repo first (when it is one), then its
    /// immediate sibling directories that contain a git repository. A missing
    /// workspace or filesystem error yields an empty list rather than an
    /// exception.
    /// </summary>
    public static IReadOnlyList<(string Name, string Path)> Discover(string workspaceRoot)
    {
        // Missing or blank workspace roots return an empty list instead of throwing.
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
            return [];

        var normalized = Path.GetFullPath(workspaceRoot);
        var parent = Path.GetDirectoryName(normalized);
        var seen = new List<string>();

        if (IsGitRepo(normalized))
            seen.Add(normalized);

        if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
        {
            foreach (var child in SafeDirs(parent))
            {
                // The cap includes the workspace itself, so at most 39 siblings are added when the
                // workspace is a repo.
                if (seen.Count >= MaxRepos) break;

                var candidate = Path.GetFullPath(child);

                // Already included (the workspace itself, near-always).
                if (string.Equals(candidate, normalized, StringComparison.OrdinalIgnoreCase))
                    continue;

                var name = Path.GetFileName(candidate);
                // Hidden and build/dependency folders are skipped even if they contain a .git
                // entry.
                if (name.StartsWith('.') || name == "node_modules" || name == "bin" || name == "obj")
                    continue;

                if (IsGitRepo(candidate))
                    seen.Add(candidate);
            }
        }

        return seen
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(path => (Name: Path.GetFileName(path), Path: path))
            .ToArray();
    }

    /// <summary>
    /// A ".git" entry is a directory for a normal clone and a FILE for a
    /// worktree/submodule checkout — both count as repositories.
    /// </summary>
    public static bool IsGitRepo(string dir)
    {
        try
        {
            var marker = Path.Combine(dir, ".git");
            // Any I/O or path error counts as "not a repo".
            return Directory.Exists(marker) || File.Exists(marker);
        }
        catch
        {
            return false;
        }
    }

    private static IEnumerable<string> SafeDirs(string dir)
    {
        try
        {
            // Enumeration is lazy, so this catch only covers errors raised when the call is made;
            // errors during iteration propagate to the caller.
            return Directory.EnumerateDirectories(dir);
        }
        catch
        {
            return [];
        }
    }
}
