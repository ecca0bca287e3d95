/*
 * Holds the indexed projects of one workspace and answers questions about a changed file: which
 * project owns it, which test projects cover it, and what dotnet build or test command to run.
 * Ownership lookup matches relative paths with forward slashes, ignoring case. Test lookup builds
 * on it and prefers explicit project references over name matching. UI-kind projects never get
 * commands. Merge combines two graphs into a new one without changing either.
 */
namespace GarneTo.Api.Core.Agent.Workspace.Dependencies;

public sealed class ProjectGraph
{
    public string WorkspaceRoot { get; init; } = string.Empty;

    public DateTimeOffset IndexedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public IReadOnlyList<string> SolutionFiles { get; init; } = [];

    public IReadOnlyList<ProjectNode> Projects { get; init; } = [];

    /// <summary>
    /// Matches a file either by prefix of a project directory or by equality with a project file
    /// path, and returns the deepest match. For "src/App/Foo.cs" with directories "src" and
    /// "src/App", the longer "src/App" wins. Projects with an empty directory never match, and null
    /// means no owner.
    /// </summary>
    public ProjectNode? FindProjectForFile(string relativePath)
    {
        var normalized = NormalizePath(relativePath);
        return Projects
            .Where(project => !string.IsNullOrWhiteSpace(project.ProjectDirectory) &&
                              (normalized.StartsWith(project.ProjectDirectory.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(normalized, project.ProjectPath, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(project => project.ProjectDirectory.Length)
            .FirstOrDefault();
    }

    public IReadOnlyList<ProjectNode> FindLikelyTestProjects(string changedFilePath)
    {
        var targetProject = FindProjectForFile(changedFilePath);
        if (targetProject is null)
        {
            // With no owning project, every test project is returned, sorted by path.
            return Projects.Where(project => project.IsTestProject).OrderBy(project => project.ProjectPath, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        // Test projects whose references equal the owner's ProjectPath, ignoring case. References
        // must use the same relative '/' form for this to match.
        var direct = Projects
            .Where(project => project.IsTestProject &&
                              project.ProjectReferences.Any(reference =>
                                  string.Equals(reference, targetProject.ProjectPath, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(project => project.ProjectPath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (direct.Length > 0)
        {
            return direct;
        }

        // As a fallback, test projects whose name contains the owner's file name qualify;
        // "src/Core/Core.csproj" gives "Core", which matches "Core.Tests".
        var targetName = Path.GetFileNameWithoutExtension(targetProject.ProjectPath);
        return Projects
            .Where(project => project.IsTestProject &&
                              project.Name.Contains(targetName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(project => project.ProjectPath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns null when no project owns the file or the owner is UI-kind. The path is quoted only
    /// if it contains a space.
    /// </summary>
    public WorkspaceProjectCommand? GetBuildCommandForFile(string changedFilePath)
    {
        var project = FindProjectForFile(changedFilePath);
        return project is null || project.Kind == ProjectKind.Ui
            ? null
            : new WorkspaceProjectCommand("build", $"dotnet build {Quote(project.ProjectPath)}", WorkspaceRoot, project.ProjectPath);
    }

    public WorkspaceProjectCommand? GetTestCommandForFile(string changedFilePath)
    {
        // Takes the first likely test project in path order, so with several candidates only the
        // alphabetically first is tested.
        var project = FindLikelyTestProjects(changedFilePath).FirstOrDefault();
        return project is null || project.Kind == ProjectKind.Ui
            ? null
            : new WorkspaceProjectCommand("test", $"dotnet test {Quote(project.ProjectPath)}", WorkspaceRoot, project.ProjectPath);
    }

    /// <summary>
    /// On a duplicate ProjectPath this graph's node wins, since it comes first in the
    /// concatenation. Its WorkspaceRoot is kept unless blank, and the timestamp is reset to now.
    /// </summary>
    public ProjectGraph Merge(ProjectGraph other)
    {
        return new ProjectGraph
        {
            WorkspaceRoot = string.IsNullOrWhiteSpace(WorkspaceRoot) ? other.WorkspaceRoot : WorkspaceRoot,
            IndexedAtUtc = DateTimeOffset.UtcNow,
            SolutionFiles = SolutionFiles.Concat(other.SolutionFiles).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray(),
            Projects = Projects.Concat(other.Projects).DistinctBy(project => project.ProjectPath, StringComparer.OrdinalIgnoreCase)
                .OrderBy(project => project.ProjectPath, StringComparer.OrdinalIgnoreCase).ToArray()
        };
    }

    /// <summary>
    /// Wraps the path in double quotes only when it contains a space, e.g. my app/App.csproj
    /// becomes "my app/App.csproj".
    /// </summary>
    private static string Quote(string path)
    {
        return path.Contains(' ', StringComparison.Ordinal) ? $"\"{path}\"" : path;
    }

    private static string NormalizePath(string path)
    {
        return path.Replace('\\', '/').TrimStart('/');
    }
}

/// <summary>
/// ProjectPath and ProjectDirectory are compared by ProjectGraph as relative, '/'-separated paths
/// ignoring case, so they must be stored in that form.
/// </summary>
public sealed record ProjectNode
{
    public string ProjectPath { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public ProjectKind Kind { get; init; }

    public string ProjectDirectory { get; init; } = string.Empty;

    public bool IsTestProject { get; init; }

    public IReadOnlyList<string> TargetFrameworks { get; init; } = [];

    public IReadOnlyList<string> ProjectReferences { get; init; } = [];

    public IReadOnlyList<PackageDependency> NuGetPackages { get; init; } = [];

    public IReadOnlyList<PackageDependency> NpmPackages { get; init; } = [];

    public IReadOnlyDictionary<string, string> PackageScripts { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public sealed record PackageDependency(string Name, string? Version, string Source);

public sealed record WorkspaceProjectCommand(string Kind, string Command, string WorkingDirectory, string TargetPath);
