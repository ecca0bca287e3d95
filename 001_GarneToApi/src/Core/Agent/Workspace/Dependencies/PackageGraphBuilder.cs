/*
 * Scans a workspace for npm package.json manifests and turns each readable one into a UI-kind
 * ProjectNode inside a ProjectGraph. The first Build overload resolves the root and runs a
 * WorkspaceIndexer. It then passes that index to the second overload, which filters the indexed
 * package files, parses each manifest and sorts the resulting nodes. Parsing reads the display
 * name, merges dependencies with devDependencies, and collects string-valued scripts. Paths are
 * stored relative to the root with forward slashes so that ProjectGraph lookups can compare them
 * directly.
 */
using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Workspace.Dependencies;

/// <summary>
/// Indexes npm package.json files into UI nodes.
/// </summary>
public sealed class PackageGraphBuilder
{
    /// <summary>
    /// Resolves the root to an absolute path and fails early with DirectoryNotFoundException if it
    /// is missing. It then builds a fresh index and delegates to the overload that takes one.
    /// </summary>
    public ProjectGraph Build(string workspaceRoot, CancellationToken cancellationToken = default)
    {
        var root = Path.GetFullPath(workspaceRoot);
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException($"Workspace root was not found: {root}");
        }

        var index = new WorkspaceIndexer().Build(root, cancellationToken);
        return Build(root, index, cancellationToken);
    }

    public ProjectGraph Build(
        string workspaceRoot,
        WorkspaceIndex workspaceIndex,
        CancellationToken cancellationToken = default)
    {
        var root = Path.GetFullPath(workspaceRoot);
        var projects = new List<ProjectNode>();
        // Only entries whose file name is exactly package.json, ignoring case, are read; any other
        // file in PackageFiles is ignored here.
        foreach (var packageFile in workspaceIndex.PackageFiles.Where(path =>
                     string.Equals(Path.GetFileName(path), "package.json", StringComparison.OrdinalIgnoreCase)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The indexed path's forward slashes become the platform separator before it is joined
            // to the root. A file that no longer exists on disk is skipped rather than reported.
            var absolutePath = Path.Combine(root, packageFile.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(absolutePath))
            {
                continue;
            }

            var project = ReadPackageJson(root, packageFile, absolutePath);
            if (project is not null)
            {
                projects.Add(project);
            }
        }

        // Sorting by ProjectPath case-insensitively keeps the output order stable whatever order
        // the index returned. Solution files are passed through untouched.
        return new ProjectGraph
        {
            WorkspaceRoot = root,
            IndexedAtUtc = DateTimeOffset.UtcNow,
            SolutionFiles = workspaceIndex.SolutionFiles,
            Projects = projects
                .OrderBy(project => project.ProjectPath, StringComparer.OrdinalIgnoreCase)
                .ToArray()
        };
    }

    /// <summary>
    /// Returns null when the file is not valid JSON, so a malformed manifest drops out of the graph
    /// instead of failing the whole build.
    /// </summary>
    private static ProjectNode? ReadPackageJson(string root, string packageFile, string absolutePath)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(File.ReadAllText(absolutePath));
        }
        catch (JsonException)
        {
            return null;
        }

        using (document)
        {
            // A missing or non-string "name" falls back to the manifest's folder name, e.g.
            // "apps/web/package.json" gives "web".
            var name = document.RootElement.TryGetProperty("name", out var nameElement) &&
                       nameElement.ValueKind == JsonValueKind.String
                ? nameElement.GetString()
                : Path.GetFileName(Path.GetDirectoryName(packageFile));
            // DistinctBy keeps the first occurrence. A package listed in both sections therefore
            // keeps its "dependencies" version, with names compared ignoring case.
            var packages = ReadDependencies(document.RootElement, "dependencies")
                .Concat(ReadDependencies(document.RootElement, "devDependencies"))
                .DistinctBy(package => package.Name, StringComparer.OrdinalIgnoreCase)
                .OrderBy(package => package.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var scripts = ReadScripts(document.RootElement);
            // A root-level "package.json" yields an empty directory, which
            // ProjectGraph.FindProjectForFile later excludes from matching.
            var directory = NormalizePath(Path.GetDirectoryName(packageFile) ?? string.Empty);

            return new ProjectNode
            {
                ProjectPath = NormalizePath(packageFile),
                Name = string.IsNullOrWhiteSpace(name) ? directory : name,
                Kind = ProjectKind.Ui,
                ProjectDirectory = directory,
                IsTestProject = false,
                NpmPackages = packages,
                PackageScripts = scripts
            };
        }
    }

    /// <summary>
    /// Lazily yields one npm dependency per property of the named object and nothing if the
    /// property is absent or not an object. A non-string version value becomes null.
    /// </summary>
    private static IEnumerable<PackageDependency> ReadDependencies(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var dependencies) ||
            dependencies.ValueKind != JsonValueKind.Object)
        {
            yield break;
        }

        foreach (var property in dependencies.EnumerateObject())
        {
            yield return new PackageDependency(
                property.Name,
                property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : null,
                "npm");
        }
    }

    /// <summary>
    /// Keeps only scripts whose value is a string and keys them case-insensitively. A missing or
    /// non-object "scripts" gives an empty dictionary rather than null.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadScripts(JsonElement root)
    {
        if (!root.TryGetProperty("scripts", out var scripts) || scripts.ValueKind != JsonValueKind.Object)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        return scripts.EnumerateObject()
            .Where(script => script.Value.ValueKind == JsonValueKind.String)
            .ToDictionary(
                script => script.Name,
                script => script.Value.GetString() ?? string.Empty,
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns backslashes into '/' and strips leading slashes, e.g. "\apps\web" becomes "apps/web".
    /// </summary>
    private static string NormalizePath(string path)
    {
        return path.Replace('\\', '/').TrimStart('/');
    }
}
