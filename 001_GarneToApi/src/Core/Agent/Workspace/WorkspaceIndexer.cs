/*
 * Produces a WorkspaceIndex snapshot of a workspace. Build walks the folder tree depth-first with
 * an explicit stack and records each file's relative path and write time. It then sorts the paths
 * and derives every list from that one sorted array, using extensions, file names, or substrings
 * of the path. It also builds run commands from solutions and from package.json files. Paths are
 * relative to the root with forward slashes, and inaccessible folders are left out without an
 * error.
 */
namespace GarneTo.Api.Core.Agent.Workspace;

/// <summary>
/// Walks a workspace once and sorts its files into the lists of a <see cref="WorkspaceIndex"/>.
/// Paths are relative to the root with forward slashes; generated and dependency folders are
/// skipped.
/// </summary>
public sealed class WorkspaceIndexer
{
    /// <summary>
    /// Checked only between folders, so a folder is read in full even when it passes the cap;
    /// 19,990 files plus a folder of 50 ends at 20,040.
    /// </summary>
    private const int MaxFiles = 20_000;
    private const int RecentFileCount = 20;

    /// <summary>
    /// These names are matched at any depth with case ignored, and "packages" and "coverage" are
    /// among them.
    /// </summary>
    private static readonly HashSet<string> SkippedDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".garneto", ".vs", ".idea", "node_modules", "bin", "obj", "dist", "build", "out", ".next", "coverage", "packages"
    };

    private static readonly HashSet<string> SourceExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs", ".fs", ".vb", ".ts", ".tsx", ".js", ".jsx", ".mjs", ".cjs", ".vue", ".svelte", ".py", ".java", ".kt",
        ".go", ".rs", ".rb", ".php", ".razor", ".cshtml", ".css", ".scss", ".html"
    };

    private static readonly HashSet<string> ProjectExtensions = new(StringComparer.OrdinalIgnoreCase) { ".csproj", ".fsproj", ".vbproj" };

    private static readonly HashSet<string> PackageFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "package.json", "package-lock.json", "yarn.lock", "pnpm-lock.yaml", "packages.config", "Directory.Packages.props"
    };

    public WorkspaceIndex Build(string workspaceRoot, CancellationToken cancellationToken = default)
    {
        var root = Path.GetFullPath(workspaceRoot);
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException("Workspace root was not found: " + root);
        }

        var files = new List<(string Path, DateTime Modified)>();
        var pending = new Stack<string>();
        pending.Push(root);
        // A cancellation is noticed once per folder, not once per file.
        while (pending.Count > 0 && files.Count < MaxFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = pending.Pop();
            try
            {
                foreach (var file in Directory.EnumerateFiles(directory))
                {
                    // Links to files are still listed; only linked folders are not walked into.
                    files.Add((Path.GetRelativePath(root, file).Replace('\\', '/'), File.GetLastWriteTimeUtc(file)));
                }

                foreach (var child in Directory.EnumerateDirectories(directory))
                {
                    if (!SkippedDirectories.Contains(Path.GetFileName(child))
                        && !new DirectoryInfo(child).Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        pending.Push(child);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        // Every list except RecentlyModifiedFiles is filtered from this case-insensitive order, so
        // they come out sorted the same way.
        var paths = files.Select(file => file.Path).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
        var sources = paths.Where(path => SourceExtensions.Contains(Path.GetExtension(path))).ToArray();
        // Unlike the other extension sets, these two are compared exactly, with case included.
        var solutions = paths.Where(path => Path.GetExtension(path) is ".sln" or ".slnx").ToArray();
        var packages = paths.Where(path => PackageFileNames.Contains(Path.GetFileName(path))).ToArray();

        return new WorkspaceIndex
        {
            WorkspaceRoot = root,
            IndexedAtUtc = DateTimeOffset.UtcNow,
            SolutionFiles = solutions,
            ProjectFiles = paths.Where(path => ProjectExtensions.Contains(Path.GetExtension(path))).ToArray(),
            SourceFiles = sources,
            TestFiles = sources.Where(IsTestPath).ToArray(),
            ConfigFiles = paths.Where(IsConfigPath).ToArray(),
            PackageFiles = packages,
            ControllerFiles = sources.Where(path => NameContains(path, "Controller")).ToArray(),
            ServiceFiles = sources.Where(path => NameContains(path, "Service")).ToArray(),
            RepositoryFiles = sources.Where(path => NameContains(path, "Repository")).ToArray(),
            EntityDtoModelFiles = sources.Where(path => NameContains(path, "Entity") || NameContains(path, "Dto") || NameContains(path, "Model")
                || path.Contains("/Models/", StringComparison.OrdinalIgnoreCase) || path.Contains("/Entities/", StringComparison.OrdinalIgnoreCase)).ToArray(),
            ExtensionWebviewFiles = sources.Where(path => path.Contains("webview", StringComparison.OrdinalIgnoreCase)).ToArray(),
            RecentlyModifiedFiles = files
                .Where(file => SourceExtensions.Contains(Path.GetExtension(file.Path)))
                .OrderByDescending(file => file.Modified)
                .Take(RecentFileCount)
                .Select(file => file.Path)
                .ToArray(),
            KnownCommands = solutions.Select(solution => new WorkspaceCommand("build", "dotnet build " + Quote(solution), root, solution))
                .Concat(solutions.Select(solution => new WorkspaceCommand("test", "dotnet test " + Quote(solution), root, solution)))
                .Concat(packages.Where(path => string.Equals(Path.GetFileName(path), "package.json", StringComparison.OrdinalIgnoreCase))
                    .SelectMany(path => PackageCommands(root, path)))
                .ToArray()
        };
    }

    /// <summary>
    /// As an iterator, this reads package.json only when the KnownCommands array is being built
    /// inside Build.
    /// </summary>
    private static IEnumerable<WorkspaceCommand> PackageCommands(string root, string packagePath)
    {
        // The commands run in the folder that holds this package.json, not at the root.
        var directory = Path.GetDirectoryName(Path.Combine(root, packagePath)) ?? root;
        string text;
        try
        {
            text = File.ReadAllText(Path.Combine(root, packagePath));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            yield break;
        }

        foreach (var kind in new[] { "build", "test" })
        {
            // Matches the quoted word anywhere in the file, not just among the scripts; a file
            // containing "test" yields "npm test".
            if (text.Contains("\"" + kind + "\"", StringComparison.Ordinal))
            {
                yield return new WorkspaceCommand(kind, kind == "test" ? "npm test" : "npm run build", directory, packagePath);
            }
        }
    }

    private static bool IsTestPath(string path)
        => path.Contains("test", StringComparison.OrdinalIgnoreCase) || path.Contains("spec", StringComparison.OrdinalIgnoreCase);

    private static bool IsConfigPath(string path)
    {
        var name = Path.GetFileName(path);
        return name.StartsWith("appsettings", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".config", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("tsconfig", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("vite.config", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("next.config", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Directory.Build.props", StringComparison.OrdinalIgnoreCase)
            || name.Equals("global.json", StringComparison.OrdinalIgnoreCase);
    }

    private static bool NameContains(string path, string word)
        => Path.GetFileNameWithoutExtension(path).Contains(word, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only paths with a space are quoted, so "My App.sln" becomes "\"My App.sln\"" in the command.
    /// </summary>
    private static string Quote(string path) => path.Contains(' ', StringComparison.Ordinal) ? $"\"{path}\"" : path;
}
