namespace GarneTo.Api.Core.Agent;

/// <summary>
/// A deterministic, code-computed listing of the source files in a workspace - the single ground truth about which files exist.
///
/// <see cref="Build"/> walks the repository itself, so the manifest is exhaustive and never stale.
/// </summary>
public static class WorkspaceOutline
{
    /// <summary>Paths are truncated above this count so a very large repository cannot exhaust the model's context.</summary>
    public const int MaxFiles = 200;

    /// <summary>Directories that hold build output, VCS plumbing, or editor state rather than source.</summary>
    private static readonly HashSet<string> Skipped = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".garneto", "node_modules", "bin", "obj", "dist", "build", "out",
        "target", "vendor", "venv", ".venv", "__pycache__", ".pytest_cache",
        ".mypy_cache", ".next", ".nuxt", "coverage", ".idea", ".vs",
    };

    /// <summary>
    /// The repository's application-code outline (paths relative to <paramref name="workspaceRoot"/>, '/' separators, sorted),
    /// bounded at <see cref="MaxFiles"/>. Test, generated, and docs files are held out of the list (so the model cannot
    /// mistake them for application code) and only noted as counts the model can ask for. Returns
    /// <see cref="string.Empty"/> for a missing/whitespace workspace root or an empty/unreadable repository.
    /// </summary>
    public static string Build(string workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
        {
            return string.Empty;
        }

        // Walk yields '/'-separated relative paths, skipping noise directories and symlinked
        // directories.
        var collected = new List<string>();
        Walk(workspaceRoot, workspaceRoot, collected);

        var roles = new SourceFileRoles(workspaceRoot);
        var appFiles = new List<string>();
        var excluded = new SortedDictionary<SourceFileRole, int>();
        foreach (var path in collected)
        {
            // Classify wants an absolute, OS-separated path, so the relative '/' path is turned
            // back before joining the root.
            var role = roles.Classify(Path.Combine(workspaceRoot, path.Replace('/', Path.DirectorySeparatorChar)));
            if (role == SourceFileRole.Source)
            {
                appFiles.Add(path);
            }
            else
            {
                // SortedDictionary keeps the withheld counts in enum order, so the summary line is
                // stable between runs.
                excluded[role] = excluded.GetValueOrDefault(role) + 1;
            }
        }

        // A repository with only non-production files still yields an outline, holding just the
        // withheld counts.
        if (appFiles.Count == 0 && excluded.Count == 0)
        {
            return string.Empty;
        }

        appFiles.Sort(StringComparer.OrdinalIgnoreCase);
        // Sorting happens before truncation, so the same first 200 paths are listed each time;
        // e.g. 250 files list 200 plus "+50 more".
        var listed = appFiles.Take(MaxFiles).Select(path => "- " + path);
        var overflow = appFiles.Count > MaxFiles
            ? $"{Environment.NewLine}... (+{appFiles.Count - MaxFiles} more not listed)"
            : string.Empty;
        var withheld = excluded.Count == 0
            ? string.Empty
            : Environment.NewLine + "Not listed (ask with \"include\" when the question is about them): "
                + string.Join(", ", excluded.Select(pair => $"{pair.Value} {Describe(pair.Key)}"));

        return $"Application files in the workspace ({appFiles.Count}):{Environment.NewLine}"
            + string.Join(Environment.NewLine, listed)
            + overflow
            + withheld;
    }

    /// <summary>The kind name the model is prompted with for a non-production role in the crude outline.</summary>
    private static string Describe(SourceFileRole role) => role switch
    {
        SourceFileRole.Tests => "test files",
        SourceFileRole.Generated => "generated files",
        SourceFileRole.Docs => "docs",
        _ => "other files",
    };

    private static void Walk(string root, string directory, List<string> files)
    {
        string[] entries;
        try
        {
            // Materialized inside the try so enumeration errors are caught here; an unreadable
            // directory is skipped instead of failing the build.
            entries = Directory.EnumerateFiles(directory).ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return;
        }

        files.AddRange(entries.Select(file => Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/')));

        string[] subdirectories;
        try
        {
            subdirectories = Directory.EnumerateDirectories(directory).ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // If subdirectories cannot be listed, this directory's files are kept but its children
            // are dropped.
            return;
        }

        // Case-insensitive ordering keeps traversal stable across file systems.
        foreach (var subdirectory in subdirectories.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(subdirectory);
            if (Skipped.Contains(name))
            {
                continue;
            }

            // Linked directories are not followed, which keeps the walk from looping or leaving
            // the repository through a link.
            if (new DirectoryInfo(subdirectory).LinkTarget is not null)
            {
                continue;
            }

            Walk(root, subdirectory, files);
        }
    }
}
