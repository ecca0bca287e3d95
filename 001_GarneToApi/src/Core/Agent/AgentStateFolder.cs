using System.IO;

namespace GarneTo.Api.Core.Agent;

// Keeps GarneTo's working directory (.garneto/ for new installs, .misato/ for
// pre-rename repos) out of git. The patterns go into .git/info/exclude, git's
// "ignore this, but don't touch .gitignore" option: local to this specific clone,
// never committed, so the repo's own .gitignore stays unmodified.
public static class AgentStateFolder
{
    /// <summary>
    /// Leading slash anchors each pattern to the workspace root, so same-named folders deeper in
    /// the tree are still tracked.
    /// </summary>
    private static readonly string[] Patterns = new[] { "/.garneto/", "/.misato/" };

    public static void KeepOutOfGit(string workspaceRoot)
    {
        // Null, empty or whitespace roots are ignored instead of resolving against the process's
        // current directory.
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return;
        }

        try
        {
            var gitDirectory = Path.Combine(workspaceRoot, ".git");
            // Only acts on a workspace whose .git is a directory; a missing .git or a .git file
            // (as in worktrees or submodules) is left alone.
            if (!Directory.Exists(gitDirectory))
            {
                return;
            }

            var infoDirectory = Path.Combine(gitDirectory, "info");
            Directory.CreateDirectory(infoDirectory);

            var excludePath = Path.Combine(infoDirectory, "exclude");
            var existing = File.Exists(excludePath) ? File.ReadAllLines(excludePath) : Array.Empty<string>();
            // Matching trims whitespace and is exact, so a pattern already present (even indented)
            // is never appended twice; repeated calls leave the file unchanged.
            var missing = Patterns
                .Where(pattern => !existing.Any(line => line.Trim() == pattern))
                .ToArray();
            if (missing.Length == 0)
            {
                return;
            }

            var toAppend = new List<string>();
            // When the file's last line is not blank, a blank separator line goes in before the
            // header so the added block stands apart.
            if (existing.Length > 0 && existing[^1].Length > 0)
            {
                toAppend.Add(string.Empty);
            }

            toAppend.Add("# GarneTo's working folders (added by GarneTo; local to this clone, never committed)");
            toAppend.AddRange(missing);

            File.AppendAllLines(excludePath, toAppend);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort only - permissions on some user machines (read-only checkout, etc.)
            // shouldn't block session start over a convenience setting.
        }
    }
}
