/*
 * Keeps each project memory as a Markdown file with a front-matter header (name, description,
 * metadata type) above a body, in a per-workspace folder under the root. Load parses every
 * non-index `.md` file, drops the ones Parse rejects, and sorts the rest by name. Apply runs the
 * operations in order, then rebuilds the index from whatever parses on disk. Both take a
 * per-folder lock from a static dictionary, so all instances in the process serialize on the same
 * folder. Parse reads back the exact shape Render writes.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Memory;

/// <summary>
/// The project memory as Markdown files: one <c>*.md</c> per memory plus a <c>MEMORY.md</c> index,
/// all under a folder named by the workspace's hash in the given root.
/// </summary>
/// <remarks>
/// The folder is locked while its files are read or written (an update is a whole-file rewrite),
/// so two updates at the same moment cannot lose one another's memory.
/// </remarks>
public sealed class FileProjectMemoryStore : IProjectMemoryStore
{
    /// <summary>
    /// Static and keyed by folder path ignoring case, so every store instance shares one lock
    /// object per folder; entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Locks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names become file names: 1 to 64 characters of lowercase letters, digits and hyphens, not
    /// starting with a hyphen. For example, "api-v2" matches, while "-x", "Notes" and "a.b" do not.
    /// </summary>
    private static readonly Regex NamePattern = new("^[a-z0-9][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant);

    public const string IndexFileName = "MEMORY.md";

    /// <summary>New memories are not added past this many.</summary>
    private const int MaxMemories = 200;

    private readonly string _root;

    public FileProjectMemoryStore(string root) => _root = root;

    public IReadOnlyList<ProjectMemoryEntry> Load(string? workspaceRoot)
    {
        // Null when no workspace hash can be made; a folder that does not exist yet gives an empty
        // list and is not created.
        var folder = FolderOf(workspaceRoot);
        if (folder is null || !Directory.Exists(folder))
        {
            return [];
        }

        lock (Locks.GetOrAdd(folder, static _ => new object()))
        {
            // A file that Parse rejects becomes null and is dropped by OfType; the rest are
            // ordered by name with ordinal comparison.
            return Directory.EnumerateFiles(folder, "*.md")
                .Where(path => !string.Equals(Path.GetFileName(path), IndexFileName, StringComparison.OrdinalIgnoreCase))
                .Select(path => Parse(File.ReadAllText(path)))
                .OfType<ProjectMemoryEntry>()
                .OrderBy(entry => entry.Name, StringComparer.Ordinal)
                .ToArray();
        }
    }

    public void Apply(string? workspaceRoot, IReadOnlyList<ProjectMemoryOperation> operations)
    {
        if (operations.Count == 0 || FolderOf(workspaceRoot) is not { } folder)
        {
            return;
        }

        lock (Locks.GetOrAdd(folder, static _ => new object()))
        {
            // The folder is created only once there is at least one operation to run.
            Directory.CreateDirectory(folder);
            foreach (var operation in operations)
            {
                // An invalid name skips only that operation; the rest of the batch still runs.
                if (!IsValidName(operation.Name))
                {
                    continue;
                }

                var path = Path.Combine(folder, operation.Name + ".md");
                // Only "delete" is treated specially, and deleting a missing file does nothing.
                // Every other op writes the file, so an update of a missing name creates it and an
                // add of an existing name overwrites it.
                if (string.Equals(operation.Op, "delete", StringComparison.OrdinalIgnoreCase))
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }

                    continue;
                }

                if (string.IsNullOrWhiteSpace(operation.Body) || string.IsNullOrWhiteSpace(operation.Description) ||
                    operation.Type is null || !ProjectMemoryTypes.All.Contains(operation.Type))
                {
                    continue;
                }

                // Recounted for each operation, so files written earlier in the same batch count
                // toward the cap. The cap blocks only new files: with 200 memories, adding
                // "new-one" is skipped, but rewriting an existing file still goes ahead.
                var existing = Directory.EnumerateFiles(folder, "*.md")
                    .Count(p => !string.Equals(Path.GetFileName(p), IndexFileName, StringComparison.OrdinalIgnoreCase));
                if (!File.Exists(path) && existing >= MaxMemories)
                {
                    continue;
                }

                // The description is collapsed to one line because Parse reads the header line by
                // line.
                File.WriteAllText(path, Render(new ProjectMemoryEntry(
                    operation.Name,
                    OneLine(operation.Description),
                    operation.Type,
                    operation.Body.Trim())));
            }

            // The index is rewritten even when every operation in the batch was skipped.
            WriteIndex(folder);
        }
    }

    public static bool IsValidName(string? name) => name is not null && NamePattern.IsMatch(name);

    private string? FolderOf(string? workspaceRoot)
    {
        var hash = SessionContextKeyResolver.WorkspaceHashOf(workspaceRoot);
        return hash is null ? null : Path.Combine(_root, hash);
    }

    private static void WriteIndex(string folder)
    {
        // Only files that parse are listed, ordered by file name, and each link points at the file
        // name.
        var lines = Directory.EnumerateFiles(folder, "*.md")
            .Where(path => !string.Equals(Path.GetFileName(path), IndexFileName, StringComparison.OrdinalIgnoreCase))
            .Select(path => (File: Path.GetFileName(path), Entry: Parse(File.ReadAllText(path))))
            .Where(item => item.Entry is not null)
            .OrderBy(item => item.File, StringComparer.Ordinal)
            .Select(item => $"- [{item.Entry!.Name}]({item.File}) — {item.Entry.Description}");

        File.WriteAllText(Path.Combine(folder, IndexFileName), "# Project memory\n\n" + string.Join("\n", lines) + "\n");
    }

    /// <summary>
    /// The raw literal's indentation is stripped, and the appended "\n" makes the file end with a
    /// newline.
    /// </summary>
    internal static string Render(ProjectMemoryEntry entry) =>
        $"""
        ---
        name: {entry.Name}
        description: {entry.Description}
        metadata:
          type: {entry.Type}
        ---

        {entry.Body}
        """ + "\n";

    internal static ProjectMemoryEntry? Parse(string text)
    {
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        if (!normalized.StartsWith("---\n", StringComparison.Ordinal))
        {
            return null;
        }

        // The search starts at 4 so the opening "---" is not taken as the closing one.
        var end = normalized.IndexOf("\n---\n", 4, StringComparison.Ordinal);
        if (end < 0)
        {
            return null;
        }

        string? name = null, description = null, type = null;
        // Lines are trimmed first, so the indented "type:" under metadata is found; unknown keys
        // are ignored, and a repeated key keeps its last value.
        foreach (var raw in normalized[4..end].Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("name:", StringComparison.Ordinal))
            {
                name = line[5..].Trim();
            }
            else if (line.StartsWith("description:", StringComparison.Ordinal))
            {
                description = line[12..].Trim();
            }
            else if (line.StartsWith("type:", StringComparison.Ordinal))
            {
                type = line[5..].Trim();
            }
        }

        // The +5 skips "\n---\n". For example, "---\nname: a\n---\n\nbody\n" gives the body
        // "body".
        var body = normalized[(end + 5)..].Trim();
        return !IsValidName(name) || string.IsNullOrWhiteSpace(description) || type is null || body.Length == 0
            ? null
            : new ProjectMemoryEntry(name!, description!, type, body);
    }

    /// <summary>
    /// Any run of whitespace, newlines included, becomes a single space: " a\n  b " becomes "a b".
    /// </summary>
    private static string OneLine(string text) => Regex.Replace(text.Trim(), @"\s+", " ");
}
