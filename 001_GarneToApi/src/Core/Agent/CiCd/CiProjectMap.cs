using GarneTo.Api.Core.Agent.Dependencies;

namespace GarneTo.Api.Core.Agent.CiCd;

// One leaf project under a normalized root; Folder is "" for the root itself or e.g. "GarneTo.Web".
public sealed record CiProject(string Folder, PackageManager Manager);

// Deterministic, workspace-bound map of the buildable leaf projects. A workspace can legitimately
// hold several projects, so the root project is joined by its immediate subfolders that carry their
// own project/dependency marker. Only the top level and one subfolder level are scanned.
public static class CiProjectMap
{
    private static readonly HashSet<string> NotProjects = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", "bin", "obj", "dist", "build", "out", "target", "vendor",
        "venv", ".venv", "__pycache__",
    };

    // Deterministic order: root first, then subprojects by folder name (ordinal).
    public static IReadOnlyList<CiProject> Find(string workspaceRoot)
    {
        var projects = new List<CiProject>();
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
            return projects;

        AddIfProject(projects, workspaceRoot, string.Empty);

        // Sorting case-insensitively keeps the result order stable whatever order the filesystem
        // lists directories in.
        foreach (var directory in SafeDirectories(workspaceRoot).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            var folder = Path.GetFileName(directory);
            // Hidden folders such as .github and build or vendor output are skipped so copied
            // dependencies are not mistaken for projects.
            if (folder.StartsWith('.') || NotProjects.Contains(folder)) continue; // hidden + build/vendor output
            AddIfProject(projects, directory, folder);
        }
        return projects;
    }

    /// <summary>
    /// Detection looks only at file names directly inside the folder; an unreadable folder is
    /// skipped instead of failing the whole scan.
    /// </summary>
    private static void AddIfProject(List<CiProject> projects, string directory, string folder)
    {
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var file in Directory.EnumerateFiles(directory))
                files.Add(Path.GetFileName(file));
        }
        catch (IOException) { return; }
        catch (UnauthorizedAccessException) { return; }

        var manager = PackageManagerDetector.Detect(files);
        // A folder whose files match no known manager adds nothing, so an empty result means no
        // buildable project was found.
        if (manager != PackageManager.Unknown)
            projects.Add(new CiProject(folder, manager));
    }

    private static IEnumerable<string> SafeDirectories(string root)
    {
        // ToArray forces enumeration here so access errors are caught inside this try block and
        // not later by the caller.
        try { return Directory.EnumerateDirectories(root).ToArray(); }
        catch (IOException) { return Array.Empty<string>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
    }
}
