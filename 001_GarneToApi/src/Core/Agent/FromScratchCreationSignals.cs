using System.Text.Json;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// What the workspace itself says about a from-scratch request: whether it already holds source,
/// which folders hold documents rather than code, and which paths are dependency or build output.
/// </summary>
public static class FromScratchCreationSignals
{
    private static readonly HashSet<string> NonSourceFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", "bin", "obj", "dist", "build", "out", "target", "vendor", "packages",
        "__pycache__", ".venv", "venv", ".next", ".nuxt", "coverage", ".git", ".garneto"
    };

    private static readonly HashSet<string> SourceExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs", ".csproj", ".sln", ".fs", ".vb", ".ts", ".tsx", ".js", ".jsx", ".mjs", ".cjs", ".vue", ".svelte",
        ".py", ".java", ".kt", ".go", ".rs", ".rb", ".php", ".swift", ".c", ".cc", ".cpp", ".h", ".hpp",
        ".html", ".css", ".scss", ".sql", ".dart", ".scala"
    };

    /// <summary>
    /// The folders declared in .garneto/document-folders.json; none when the file is missing or unreadable.
    /// </summary>
    public static IEnumerable<string> DocumentFolders(string? workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
            return [];
        var file = Path.Combine(workspaceRoot, ".garneto", "document-folders.json");
        try
        {
            return File.Exists(file)
                ? (JsonSerializer.Deserialize<string[]>(File.ReadAllText(file)) ?? [])
                    .Where(folder => !string.IsNullOrWhiteSpace(folder))
                    .ToArray()
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>True when any segment of the path is a dependency or build-output folder.</summary>
    public static bool IsNonSourcePath(string? path)
        => !string.IsNullOrWhiteSpace(path)
           && path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).SkipLast(1).Any(NonSourceFolders.Contains);

    /// <summary>
    /// True when no source file sits in the workspace outside dependency, build and document
    /// folders; a missing or unnamed folder holds none.
    /// </summary>
    public static bool WorkspaceHasNoSourceFiles(string? workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
            return true;
        var skipped = new HashSet<string>(NonSourceFolders.Concat(DocumentFolders(workspaceRoot)), StringComparer.OrdinalIgnoreCase);
        var pending = new Stack<string>([workspaceRoot]);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            try
            {
                if (Directory.EnumerateFiles(directory).Any(file => SourceExtensions.Contains(Path.GetExtension(file))))
                    return false;
                foreach (var child in Directory.EnumerateDirectories(directory))
                {
                    if (!skipped.Contains(Path.GetFileName(child)))
                        pending.Push(child);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        return true;
    }
}
