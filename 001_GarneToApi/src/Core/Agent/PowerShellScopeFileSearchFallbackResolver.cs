/*
 * Walks the workspace depth-first with an explicit stack and collects files whose name contains
 * the trimmed token, ignoring case, as slash-separated relative paths. The walk ends when the
 * stack empties, when the timeout passes, or once 20 candidates are gathered; the result is then
 * decided from the sorted candidates.
 */
using System.Diagnostics;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Looks for files whose name contains the token under the workspace root (what a recursive
/// Get-ChildItem -Filter *token* does), skipping dependency, build and VCS folders, until the
/// timeout. One match resolves the path; several are returned as candidates.
/// </summary>
public sealed class PowerShellScopeFileSearchFallbackResolver : IScopeFileSearchFallbackResolver
{
    /// <summary>
    /// The limit is checked only between folders, so one folder can push the list past 20 before
    /// the Take trims it.
    /// </summary>
    private const int MaxCandidates = 20;
    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".vs", ".idea", ".garneto", "node_modules", "bin", "obj", "dist", "build", ".next"
    };

    public ScopeFileSearchFallbackResult SearchByToken(string token, string workspaceRootPath, int timeoutMs)
    {
        if (string.IsNullOrWhiteSpace(token) || !Directory.Exists(workspaceRootPath))
            return ScopeFileSearchFallbackResult.Empty("invalid_input");
        var clock = Stopwatch.StartNew();
        var candidates = new List<string>();
        var pending = new Stack<string>([workspaceRootPath]);
        while (pending.Count > 0 && candidates.Count < MaxCandidates)
        {
            // On timeout, the candidates found so far are returned unsorted, with no resolved
            // path.
            if (clock.ElapsedMilliseconds > timeoutMs)
                return new ScopeFileSearchFallbackResult(null, candidates, "timeout");
            var folder = pending.Pop();
            try
            {
                candidates.AddRange(Directory.EnumerateFiles(folder)
                    .Where(file => Path.GetFileName(file).Contains(token.Trim(), StringComparison.OrdinalIgnoreCase))
                    .Select(file => Path.GetRelativePath(workspaceRootPath, file).Replace('\\', '/')));
                // An error while listing a folder's files skips that folder's subfolders too,
                // since the exception leaves the block before they are pushed.
                foreach (var child in Directory.EnumerateDirectories(folder).Where(child => !SkippedFolders.Contains(Path.GetFileName(child))))
                    pending.Push(child);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        // Take runs before sorting, so which 20 paths survive depends on the walk order, not on
        // the names.
        var found = candidates.Take(MaxCandidates).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
        return found.Length switch
        {
            0 => ScopeFileSearchFallbackResult.Empty("no_match"),
            1 => new ScopeFileSearchFallbackResult(found[0], found, null),
            _ => new ScopeFileSearchFallbackResult(null, found, "ambiguous")
        };
    }
}
