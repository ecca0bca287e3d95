/*
 * Stores facts about a workspace as indented JSON in a ".garneto" folder under the workspace root,
 * and reads them back. These facts are project paths, build and test commands, and recently
 * successful commands. Each public method first turns the root into an absolute path.
 * SaveDiscoveredFacts builds a memory from a WorkspaceIndex and an optional ProjectGraph, then
 * hands it to Save. Save cleans up paths and command lists and writes two files: the full memory
 * and a copy holding only the commands. Verify checks stored project paths against the disk
 * without writing anything, and Clear deletes the whole folder.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GarneTo.Api.Core.Agent.Workspace.Dependencies;

namespace GarneTo.Api.Core.Agent.Workspace;

public sealed class WorkspaceMemoryService
{
    /// <summary>
    /// The Web defaults write camelCase property names and match names case-insensitively when
    /// reading, and the converter writes enum values as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public WorkspaceMemory Load(string workspaceRoot)
    {
        var root = NormalizeRoot(workspaceRoot);
        var indexPath = GetWorkspaceIndexPath(root);

        // A missing index is not an error: a workspace that has never been saved loads as an empty
        // memory.
        if (!File.Exists(indexPath))
        {
            return WorkspaceMemory.Empty(root);
        }

        try
        {
            var memory = JsonSerializer.Deserialize<WorkspaceMemory>(File.ReadAllText(indexPath), JsonOptions);
            // The file content "null" deserializes to null and is treated as empty. The stored
            // root is always replaced by the root passed in, so the serialized value is never
            // trusted.
            return memory is null
                ? WorkspaceMemory.Empty(root)
                : memory with { WorkspaceRoot = root };
        }
        catch (JsonException)
        {
            // Malformed JSON is treated as no memory at all. Other failures, such as I/O errors,
            // are not caught and reach the caller.
            return WorkspaceMemory.Empty(root);
        }
    }

    public WorkspaceMemory Save(string workspaceRoot, WorkspaceMemory memory)
    {
        var root = NormalizeRoot(workspaceRoot);
        // The folders must exist first, because File.WriteAllText does not create missing
        // directories.
        EnsureMemoryDirectories(root);

        // Command lists go through Sort. For example, ["b", "", "A", "a"] loses the blank, keeps
        // the first of "A"/"a", and becomes ["A", "b"]. LastSuccessfulCommands is only
        // deduplicated case-insensitively, so its order is kept. UpdatedAtUtc is stamped with the
        // time of the save.
        var normalized = memory with
        {
            WorkspaceRoot = root,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            BackendProjectPath = NormalizePath(memory.BackendProjectPath),
            UiProjectPath = NormalizePath(memory.UiProjectPath),
            BuildCommands = Sort(memory.BuildCommands),
            TestCommands = Sort(memory.TestCommands),
            LastSuccessfulCommands = memory.LastSuccessfulCommands.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
        };

        File.WriteAllText(GetWorkspaceIndexPath(root), JsonSerializer.Serialize(normalized, JsonOptions));
        // known-commands.json repeats the cleaned command lists from the full index, so both files
        // agree after every save.
        File.WriteAllText(GetKnownCommandsPath(root), JsonSerializer.Serialize(
            new WorkspaceKnownCommands
            {
                BuildCommands = normalized.BuildCommands,
                TestCommands = normalized.TestCommands,
                LastSuccessfulCommands = normalized.LastSuccessfulCommands
            },
            JsonOptions));

        // The cleaned record is returned so the caller holds exactly what was written to disk.
        return normalized;
    }

    public WorkspaceMemory SaveDiscoveredFacts(
        string workspaceRoot,
        WorkspaceIndex workspaceIndex,
        ProjectGraph? projectGraph = null)
    {
        // Build commands are the index's "build" entries plus "dotnet build <path>" for each
        // project that is neither UI nor a test project. With no projectGraph, the ?? [] adds
        // nothing.
        var discoveredBuildCommands = workspaceIndex.KnownCommands
            .Where(command => command.Kind.Equals("build", StringComparison.OrdinalIgnoreCase))
            .Select(command => command.Command)
            .Concat(projectGraph?.Projects
                .Where(project => project.Kind != ProjectKind.Ui && !project.IsTestProject)
                .Select(project => $"dotnet build {Quote(project.ProjectPath)}") ?? [])
            .ToArray();

        // Test commands are the index's "test" entries plus "dotnet test <path>" for each test
        // project. UI test projects are included here, because only IsTestProject is checked.
        var discoveredTestCommands = workspaceIndex.KnownCommands
            .Where(command => command.Kind.Equals("test", StringComparison.OrdinalIgnoreCase))
            .Select(command => command.Command)
            .Concat(projectGraph?.Projects
                .Where(project => project.IsTestProject)
                .Select(project => $"dotnet test {Quote(project.ProjectPath)}") ?? [])
            .ToArray();

        var memory = new WorkspaceMemory
        {
            WorkspaceRoot = NormalizeRoot(workspaceRoot),
            WorkspaceType = DescribeWorkspaceType(workspaceIndex),
            BackendProjectPath = workspaceIndex.FindApiProject(),
            UiProjectPath = workspaceIndex.PackageFiles.FirstOrDefault(path => string.Equals(Path.GetFileName(path), "package.json", StringComparison.OrdinalIgnoreCase)),
            BuildCommands = discoveredBuildCommands.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(command => command, StringComparer.OrdinalIgnoreCase).ToArray(),
            TestCommands = discoveredTestCommands.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(command => command, StringComparer.OrdinalIgnoreCase).ToArray(),
            LastSuccessfulCommands = []
        };

        return Save(workspaceRoot, memory);
    }

    /// <summary>
    /// Verify only returns a new record and never writes it. Paths that fail the check become null.
    /// StalePaths is replaced, not merged with earlier stale entries.
    /// </summary>
    public WorkspaceMemory Verify(string workspaceRoot, WorkspaceMemory memory)
    {
        var root = NormalizeRoot(workspaceRoot);
        var staleRelativePaths = new List<string>();

        var backend = VerifyPath(root, memory.BackendProjectPath, staleRelativePaths) ? NormalizePath(memory.BackendProjectPath) : null;
        var ui = VerifyPath(root, memory.UiProjectPath, staleRelativePaths) ? NormalizePath(memory.UiProjectPath) : null;

        return memory with
        {
            WorkspaceRoot = root,
            BackendProjectPath = backend,
            UiProjectPath = ui,
            StalePaths = staleRelativePaths.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray()
        };
    }

    public void Clear(string workspaceRoot)
    {
        var root = NormalizeRoot(workspaceRoot);
        var memoryRoot = GetMemoryRoot(root);
        if (Directory.Exists(memoryRoot))
        {
            Directory.Delete(memoryRoot, recursive: true);
        }
    }

    public void EnsureMemoryDirectories(string workspaceRoot)
    {
        var root = NormalizeRoot(workspaceRoot);
        Directory.CreateDirectory(GetMemoryRoot(root));
        Directory.CreateDirectory(Path.Combine(GetMemoryRoot(root), "task-history"));
        Directory.CreateDirectory(Path.Combine(GetMemoryRoot(root), "checkpoints"));
    }

    private static bool VerifyPath(string root, string? relativePath, List<string> stalePaths)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        var normalized = NormalizePath(relativePath)!;
        // GetFullPath resolves ".." segments. For example, root "/ws" with "../other/a.csproj"
        // gives "/other/a.csproj".
        var fullPath = Path.GetFullPath(Path.Combine(root, normalized.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling folder such as "/ws-old" from matching root
        // "/ws". Paths outside the root count as stale even if they exist.
        var isInsideRoot = fullPath.StartsWith(EnsureTrailingSeparator(root), StringComparison.OrdinalIgnoreCase);
        var exists = isInsideRoot && (File.Exists(fullPath) || Directory.Exists(fullPath));

        if (!exists)
        {
            stalePaths.Add(normalized);
        }

        return exists;
    }

    private static string DescribeWorkspaceType(WorkspaceIndex workspaceIndex)
    {
        var hasBackend = workspaceIndex.HasBackendWorkspace;
        var hasUi = workspaceIndex.HasUiWorkspace;

        // The workspace is labeled by which kinds of project the index reports: both, backend
        // only, UI only, or neither.
        return (hasBackend, hasUi) switch
        {
            (true, true) => ".NET API + UI Workspace",
            (true, false) => ".NET Backend Workspace",
            (false, true) => "UI Workspace",
            _ => "General Workspace"
        };
    }

    /// <summary>
    /// Drops blank entries, removes case-insensitive duplicates keeping the first one seen, then
    /// sorts case-insensitively.
    /// </summary>
    private static IReadOnlyList<string> Sort(IEnumerable<string> values)
        => values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    private static string GetWorkspaceIndexPath(string root) => Path.Combine(GetMemoryRoot(root), "workspace-index.json");
    private static string GetKnownCommandsPath(string root) => Path.Combine(GetMemoryRoot(root), "known-commands.json");
    private static string GetMemoryRoot(string root) => Path.Combine(root, ".garneto");

    private static string NormalizeRoot(string workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            throw new ArgumentException("Workspace root is required.", nameof(workspaceRoot));
        }

        return Path.GetFullPath(workspaceRoot);
    }

    /// <summary>
    /// Backslashes become forward slashes and leading slashes are removed, so "\src\Api" becomes
    /// "src/Api". Blank or whitespace input gives null.
    /// </summary>
    private static string? NormalizePath(string? path)
        => string.IsNullOrWhiteSpace(path) ? null : path.Replace('\\', '/').TrimStart('/');

    private static string EnsureTrailingSeparator(string value)
    {
        var full = Path.GetFullPath(value);
        return full.EndsWith(Path.DirectorySeparatorChar) || full.EndsWith(Path.AltDirectorySeparatorChar)
            ? full
            : full + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Only paths containing a space are wrapped in double quotes, so "my app/A.csproj" becomes
    /// "\"my app/A.csproj\"".
    /// </summary>
    private static string Quote(string path)
        => path.Contains(' ', StringComparison.Ordinal) ? $"\"{path}\"" : path;
}

/// <summary>
/// This is the record that is serialized to workspace-index.json. Its defaults fill in any
/// properties missing from the file.
/// </summary>
public sealed record WorkspaceMemory
{
    public string WorkspaceRoot { get; init; } = string.Empty;
    public string WorkspaceType { get; init; } = "General Workspace";
    public string? BackendProjectPath { get; init; }
    public string? UiProjectPath { get; init; }
    public IReadOnlyList<string> BuildCommands { get; init; } = [];
    public IReadOnlyList<string> TestCommands { get; init; } = [];
    public IReadOnlyList<string> LastSuccessfulCommands { get; init; } = [];
    public IReadOnlyList<string> StalePaths { get; init; } = [];
    public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// UpdatedAtUtc defaults to the time of creation, so an empty memory carries the current time
    /// rather than a saved one.
    /// </summary>
    public static WorkspaceMemory Empty(string workspaceRoot)
        => new() { WorkspaceRoot = workspaceRoot };
}

/// <summary>
/// This is the commands-only shape written to known-commands.json. This class writes it but never
/// reads it back.
/// </summary>
public sealed record WorkspaceKnownCommands
{
    public IReadOnlyList<string> BuildCommands { get; init; } = [];
    public IReadOnlyList<string> TestCommands { get; init; } = [];
    public IReadOnlyList<string> LastSuccessfulCommands { get; init; } = [];
}
