using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Removes a <c>.sln</c> project entry whose target is not among the app's files —
/// MSBuild fails the whole solution on the first missing referenced project, so such an
/// entry (most often a JavaScript frontend) would block the .NET projects too.
/// </summary>
/// <remarks>
/// Returned as data (solution edits) rather than written into the workspace directly,
/// so the caller applies them through its own file-write path.
/// </remarks>
public static class ScaffoldSolutionGuard
{
    /// <summary>
    /// This limit applies to each regex call separately. When it is exceeded, a
    /// RegexMatchTimeoutException is thrown to the caller, since this method does not catch it.
    /// </summary>
    private static readonly TimeSpan MatchBudget = TimeSpan.FromSeconds(2);

    /// <summary>The project type id Visual Studio writes for a solution folder entry.</summary>
    private const string SolutionFolderTypeId = "2150E333-8FDC-42A3-9474-1A3956D46DE8";

    /// <summary>
    /// The edits removing every project line in <paramref name="files"/>'s .sln contents
    /// whose target isn't among the files themselves — empty when every entry already
    /// resolves, or when there's nothing to compare against.
    /// </summary>
    public static IReadOnlyList<ScaffoldFileEdit> RemoveMissingProjectReferences(
        IReadOnlyList<ScaffoldFileSnapshot> files)
    {
        if (files is null || files.Count == 0)
        {
            return Array.Empty<ScaffoldFileEdit>();
        }

        // Every file path is collected, not just project files. An entry that points at any
        // existing file is therefore kept, and the comparison ignores case.
        var projectPaths = files
            .Select(file => Normalise(file.RelativePath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var edits = new List<ScaffoldFileEdit>();

        foreach (var solution in files.Where(file => file.RelativePath.EndsWith(".sln", StringComparison.OrdinalIgnoreCase)))
        {
            var content = solution.Content ?? string.Empty;
            var solutionDir = DirectoryOf(Normalise(solution.RelativePath));

            // `MatchBudget` bounds the match time: this matches model-emitted text.
            var edited = content;
            var changed = false;

            // Only an entry whose EndProject comes straight after the Project line matches.
            // Entries with a nested ProjectSection are never removed.
            foreach (Match match in Regex.Matches(content,
                         "Project\\(\"\\{(?<type>[^}]+)\\}\"\\)\\s*=\\s*\"[^\"]+\",\\s*\"(?<path>[^\"]+)\",\\s*\"\\{(?<id>[^}]+)\\}\"\\r?\\nEndProject\\r?\\n?",
                         RegexOptions.None,
                         MatchBudget))
            {
                // Solution folders are virtual and have no file behind them.
                if (string.Equals(match.Groups["type"].Value, SolutionFolderTypeId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Example: for "src/App.sln" with the entry "..\\web\\web.esproj", the result is
                // "web/web.esproj": "." and ".." segments are collapsed before the lookup.
                var resolved = Collapse(Combine(solutionDir, match.Groups["path"].Value.Replace('\\', '/')));
                if (projectPaths.Contains(resolved))
                {
                    continue;
                }

                // Every identical occurrence is removed in one call, so a duplicated entry goes on
                // the first match; the later matches then replace nothing.
                edited = edited.Replace(match.Value, string.Empty, StringComparison.Ordinal);
                // The project's id may also appear in configuration/nested-project
                // sections — drop those referencing lines too, so nothing dangles.
                edited = Regex.Replace(edited,
                    "^\\s*\\{" + Regex.Escape(match.Groups["id"].Value) + "\\}\\.[^\\r\\n]*\\r?\\n",
                    string.Empty,
                    RegexOptions.Multiline,
                    MatchBudget);
                changed = true;
            }

            // An edit is returned only when the text really changed, so running this again on its
            // own output gives no edits.
            if (changed && edited != content)
            {
                edits.Add(new ScaffoldFileEdit(solution.RelativePath, edited));
            }
        }

        return edits;
    }

    /// <summary>
    /// The single point a user reads to learn why the solution changed — named here (not
    /// in the pipeline that applies it) so the whole rule lives in one file.
    /// </summary>
    public static string DescribeRemoval(string solutionPath)
        => $"'{solutionPath}' listed a project with no project file in this app — most often the " +
           $"frontend, which is a JavaScript app rather than a .NET one. MSBuild fails the WHOLE build " +
           $"on a missing reference (MSB3202), so the entry is removed and the solution now lists only " +
           $"what it can actually build.";

    /// <summary>
    /// The TrimStart strips every leading '.' and '/' character, so "./a" and "../a" both become
    /// "a".
    /// </summary>
    private static string Normalise(string path) => path.Replace('\\', '/').TrimStart('.', '/');

    private static string Collapse(string path)
    {
        var parts = new List<string>();
        foreach (var part in path.Split('/'))
        {
            if (part.Length == 0 || part == ".")
            {
                continue;
            }

            if (part == ".." && parts.Count > 0 && parts[^1] != "..")
            {
                parts.RemoveAt(parts.Count - 1);
                continue;
            }

            parts.Add(part);
        }

        return string.Join('/', parts);
    }

    private static string DirectoryOf(string path)
    {
        var slash = path.LastIndexOf('/');
        return slash < 0 ? string.Empty : path[..slash];
    }

    /// <summary>Joins a directory (possibly empty) with a `/`-separated relative path.</summary>
    private static string Combine(string directory, string relative)
    {
        return string.IsNullOrEmpty(directory)
            ? relative.TrimStart('/')
            : directory + '/' + relative.TrimStart('/');
    }
}
