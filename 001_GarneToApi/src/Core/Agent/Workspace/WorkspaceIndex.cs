/*
 * Holds a snapshot of a workspace's files grouped by category (solutions, projects, sources,
 * tests, configs, packages and more), along with known commands. From that snapshot it derives
 * which .NET and package.json roots exist. The two Find methods rank .NET project paths with small
 * keyword scores and break ties by case-insensitive path order, so the pick is repeatable for a
 * given list. Every list defaults to an empty array, so an index with nothing set reports neither
 * a backend nor a UI workspace. Derived roots are recomputed on each access.
 */
namespace GarneTo.Api.Core.Agent.Workspace;

public sealed class WorkspaceIndex
{
    public string WorkspaceRoot { get; init; } = string.Empty;

    /// <summary>
    /// When not set explicitly, this is the moment the object was created.
    /// </summary>
    public DateTimeOffset IndexedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public IReadOnlyList<string> SolutionFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ProjectFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> SourceFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> TestFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ConfigFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> PackageFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ControllerFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ServiceFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> RepositoryFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> EntityDtoModelFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ExtensionWebviewFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> RecentlyModifiedFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> GitStatusFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<WorkspaceCommand> KnownCommands { get; init; } = Array.Empty<WorkspaceCommand>();

    /// <summary>
    /// A solution file alone is enough to count as a backend, even when no project file is listed.
    /// </summary>
    public bool HasBackendWorkspace => ProjectFiles.Any(IsDotNetProject) || SolutionFiles.Count > 0;

    /// <summary>
    /// Only files named exactly package.json, in any case, count; any other package file does not.
    /// </summary>
    public bool HasUiWorkspace => PackageFiles.Any(path => string.Equals(Path.GetFileName(path), "package.json", StringComparison.OrdinalIgnoreCase));

    public string? FindApiProject()
    {
        // Example: src/Api/Api.csproj scores 5, src/Web/Web.csproj scores 3, and
        // tests/Api.Tests/Api.Tests.csproj scores 5 - 10 = -5, so the Api project wins.
        var apiProject = ProjectFiles
            .Where(IsDotNetProject)
            .OrderByDescending(path => ScoreApiProject(path))
            .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(path => ScoreApiProject(path) > 0);

        // If no project scores above zero, falls back to the first .NET project in the list's own
        // order, not the sorted one.
        return apiProject ?? ProjectFiles.FirstOrDefault(IsDotNetProject);
    }

    public string? FindLikelyTestProject(string? projectPath = null)
    {
        // A null path gives an empty name, which turns off the name-match bonus.
        var normalizedProjectName = Path.GetFileNameWithoutExtension(projectPath ?? string.Empty);

        // Unlike FindApiProject, there is no fallback here: the result is null when no project
        // scores above zero.
        return ProjectFiles
            .Where(IsDotNetProject)
            .OrderByDescending(path => ScoreTestProject(path, normalizedProjectName))
            .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(path => ScoreTestProject(path, normalizedProjectName) > 0);
    }

    /// <summary>
    /// A project at the workspace root has an empty directory, which is dropped, so the root never
    /// appears as an entry.
    /// </summary>
    public IReadOnlyList<string> BackendRoots =>
        ProjectFiles
            .Where(IsDotNetProject)
            .Select(path => NormalizePath(Path.GetDirectoryName(path) ?? string.Empty))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    public IReadOnlyList<string> UiRoots =>
        PackageFiles
            .Where(path => string.Equals(Path.GetFileName(path), "package.json", StringComparison.OrdinalIgnoreCase))
            .Select(path => NormalizePath(Path.GetDirectoryName(path) ?? string.Empty))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Path.GetExtension returns only the last extension, so a name like App.csproj.bak does not
    /// match.
    /// </summary>
    private static bool IsDotNetProject(string path)
    {
        return string.Equals(Path.GetExtension(path), ".csproj", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetExtension(path), ".fsproj", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetExtension(path), ".vbproj", StringComparison.OrdinalIgnoreCase);
    }

    private static int ScoreApiProject(string path)
    {
        var normalized = NormalizePath(path);
        var fileName = Path.GetFileNameWithoutExtension(path);
        var score = 0;

        // This is a substring test, so a file name such as Rapid.csproj also gains 5; the two
        // conditions share one branch and add 5 only once.
        if (normalized.Contains("/api/", StringComparison.OrdinalIgnoreCase)
            || fileName.Contains("Api", StringComparison.OrdinalIgnoreCase))
        {
            score += 5;
        }

        if (normalized.Contains("/webapi/", StringComparison.OrdinalIgnoreCase)
            || fileName.Contains("Web", StringComparison.OrdinalIgnoreCase))
        {
            score += 3;
        }

        // "test" anywhere in the path, file name included, outweighs both bonuses, so a test
        // project never gets a positive score in this ranking.
        if (normalized.Contains("test", StringComparison.OrdinalIgnoreCase))
        {
            score -= 10;
        }

        return score;
    }

    /// <summary>
    /// Example: for project Orders, tests/Orders.Tests/Orders.Tests.csproj scores 5 + 2 = 7 and
    /// tests/Billing.Tests/Billing.Tests.csproj scores 5, so the matching test project wins.
    /// </summary>
    private static int ScoreTestProject(string path, string projectName)
    {
        var normalized = NormalizePath(path);
        var fileName = Path.GetFileNameWithoutExtension(path);
        var score = 0;

        if (normalized.Contains("test", StringComparison.OrdinalIgnoreCase)
            || fileName.Contains("Test", StringComparison.OrdinalIgnoreCase))
        {
            score += 5;
        }

        if (!string.IsNullOrWhiteSpace(projectName)
            && fileName.Contains(projectName, StringComparison.OrdinalIgnoreCase))
        {
            score += 2;
        }

        return score;
    }

    private static string NormalizePath(string path)
    {
        // Trimming removes leading and trailing slashes, so a first-level directory has no slash
        // in front of it.
        return path.Replace('\\', '/').Trim('/');
    }
}

/// <summary>
/// As a positional record, two commands with equal fields compare as equal.
/// </summary>
public sealed record WorkspaceCommand(
    string Kind,
    string Command,
    string WorkingDirectory,
    string? TargetPath = null);
