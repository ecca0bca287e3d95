using System.Text;
using System.Text.Json;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// The project's file list shown to a test author, and the one round in which it may ask to read
/// some of those files before it writes: it replies only <c>{"readFiles":["path", ...]}</c>.
/// </summary>
public static class ProjectFileRequests
{
    private const int MaxRequested = 8;
    private const int MaxReadCharacters = 40_000;

    /// <summary>
    /// Workspace-relative paths (forward slashes) of the project's files, skipping dependency,
    /// build-output and tool folders, at most <paramref name="maximum"/>; the folders of
    /// <paramref name="near"/> come first, so the cap never drops the files beside the subject.
    /// </summary>
    public static IReadOnlyList<string> List(string workspaceRoot, int maximum, IReadOnlyList<string>? near = null)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot)) return [];
        var files = new List<string>();
        var pending = new Stack<string>();
        pending.Push(workspaceRoot);
        while (pending.TryPop(out var directory))
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                var relative = Path.GetRelativePath(workspaceRoot, entry).Replace('\\', '/');
                if (!UnitTestWorkspace.IsWorkspacePath(relative) || new FileInfo(entry).LinkTarget is not null) continue;
                if (Directory.Exists(entry)) pending.Push(entry);
                else files.Add(relative);
            }
        }
        var folders = (near ?? []).Select(path => Path.GetDirectoryName(UnitTestWorkspace.Normalise(path))?.Replace('\\', '/') ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
        return files
            .OrderBy(file => folders.Contains(Path.GetDirectoryName(file)?.Replace('\\', '/') ?? "") ? 0 : 1)
            .ThenBy(file => file, StringComparer.OrdinalIgnoreCase)
            .Take(maximum)
            .ToList();
    }

    /// <summary>The list to ask from, with how to ask.</summary>
    public static string Section(IReadOnlyList<string> projectFiles) => projectFiles.Count == 0
        ? string.Empty
        : $"\nThe project's files. To read up to {MaxRequested} of them before writing, reply only {{\"readFiles\":[\"path\", ...]}} - once:\n"
          + string.Join("\n", projectFiles) + "\n";

    /// <summary>The paths a reply asks to read, or null when it asks for none.</summary>
    public static IReadOnlyList<string>? Requested(JsonElement reply) =>
        reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty("readFiles", out var files) && files.ValueKind == JsonValueKind.Array
            ? files.EnumerateArray().Where(file => file.ValueKind == JsonValueKind.String)
                .Select(file => file.GetString()!).Where(file => file.Length > 0).Distinct().Take(MaxRequested).ToList()
            : null;

    /// <summary>The requested files that exist inside the workspace, each under its path; null when none does.</summary>
    public static string? Read(string? workspaceRoot, IReadOnlyList<string> paths)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot)) return null;
        var shown = new StringBuilder();
        foreach (var path in paths)
        {
            if (UnitTestWorkspace.Full(workspaceRoot, path) is not { } full || !File.Exists(full)) continue;
            var content = File.ReadAllText(full);
            var room = MaxReadCharacters - shown.Length;
            if (room <= 0) break;
            shown.Append("--- ").AppendLine(UnitTestWorkspace.Normalise(path)).AppendLine(content.Length > room ? content[..room] : content);
        }
        return shown.Length == 0 ? null : shown.ToString();
    }
}
