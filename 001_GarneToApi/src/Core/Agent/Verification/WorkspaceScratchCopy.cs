/*
 * Builds a throwaway mirror of a workspace under the temp folder and keeps it in step. Create
 * makes a uniquely named folder, fills it through Refresh, then copies, links or skips each
 * dependency folder. Refresh and Restore both map relative paths between the workspace and the
 * copy, and Refresh keeps SourceFiles in step with the walk that Enumerate does. Dispose deletes
 * the whole folder once.
 */
namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// A private copy of a workspace's files in a temporary folder, so builds, tests and probes run
/// without touching the real workspace. SourceFiles lists the copied files (relative, forward
/// slashes); version-control, tool-state, dependency and build-output folders are not sources.
/// Dependency folders are linked to the workspace's own by default, copied when asked, and left
/// out when reuseDependencies is false or the copy is kept only to restore sources from.
/// </summary>
public sealed class WorkspaceScratchCopy : IProbeExecutionWorkspace, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Folder names here are skipped at any depth, with case ignored; BuildOutputs are skipped only
    /// when the copy was created without includeBuildOutputs.
    /// </summary>
    private static readonly HashSet<string> Skipped = new(StringComparer.OrdinalIgnoreCase) { ".git", ".hg", ".svn", ".vs", ".idea", "__pycache__" };
    private static readonly HashSet<string> DependencyDirectories = new(StringComparer.OrdinalIgnoreCase) { "node_modules", ".venv", "venv", "bower_components" };
    private static readonly HashSet<string> BuildOutputs = new(StringComparer.OrdinalIgnoreCase) { "bin", "obj", "dist", "build", "target", "out", ".next" };

    private readonly string _source;
    private readonly bool _includeBuildOutputs;
    /// <summary>
    /// Held as an int so Interlocked and Volatile can treat it as a flag; 1 means disposed.
    /// </summary>
    private int _disposed;

    private WorkspaceScratchCopy(string source, string root, bool includeBuildOutputs)
    {
        _source = source;
        Root = root;
        _includeBuildOutputs = includeBuildOutputs;
    }

    public string Root { get; }

    public IReadOnlyList<string> SourceFiles { get; private set; } = Array.Empty<string>();

    public static WorkspaceScratchCopy Create(
        string sourceRoot,
        CancellationToken token = default,
        bool includeBuildOutputs = false,
        bool includeDependencyDirectories = false,
        bool withPackageData = false,
        bool reuseDependencies = true,
        bool cacheRestore = false)
    {
        var source = Path.GetFullPath(sourceRoot);
        if (!Directory.Exists(source)) throw new DirectoryNotFoundException(source);
        var copy = new WorkspaceScratchCopy(source,
            Path.Combine(Path.GetTempPath(), "garneto-scratch", Guid.NewGuid().ToString("N")), includeBuildOutputs);
        try
        {
            Directory.CreateDirectory(copy.Root);
            // Sources are copied before the dependency step; Enumerate never lists dependency
            // folders, so refreshing later leaves those copies or links alone.
            copy.Refresh(token);
            foreach (var name in DependencyDirectories)
            {
                var directory = Path.Combine(source, name);
                if (!Directory.Exists(directory)) continue;
                var target = Path.Combine(copy.Root, name);
                // A copy wins over a link when both are possible. When neither a copy is asked for
                // nor linking allowed (reuseDependencies false or cacheRestore true), the folder
                // is left out.
                if (includeDependencyDirectories || withPackageData) CopyTree(directory, target, token);
                else if (reuseDependencies && !cacheRestore) Directory.CreateSymbolicLink(target, directory);
            }
            return copy;
        }
        catch
        {
            // Deletes the half-built folder before the exception goes on to the caller.
            copy.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Runs Create on the thread pool with every option left at its default, so dependency folders
    /// are linked when present.
    /// </summary>
    public static Task<WorkspaceScratchCopy> CreateAsync(string root, string? ProjectId, string? WorkspaceId, CancellationToken token) =>
        Task.Run(() => Create(root, token), token);

    /// <summary>
    /// Brings the copy up to date with the workspace: new and changed files are copied, files the
    /// workspace no longer has are deleted.
    /// </summary>
    public void Refresh(CancellationToken token = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // The result is sorted the same ordinal way as SourceFiles, so the Except below compares
        // like with like.
        var current = Enumerate(token);
        foreach (var relative in current)
        {
            token.ThrowIfCancellationRequested();
            var from = Path.Combine(_source, relative);
            var to = Path.Combine(Root, relative);
            var target = new FileInfo(to);
            var origin = new FileInfo(from);
            // A file counts as unchanged when its size and last-write time both match; contents
            // are not read.
            if (target.Exists && target.Length == origin.Length && target.LastWriteTimeUtc == origin.LastWriteTimeUtc) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(from, to, true);
        }
        // On the first Refresh SourceFiles is still empty, so nothing is deleted. Folders left
        // empty stay in place.
        foreach (var gone in SourceFiles.Except(current, StringComparer.Ordinal))
        {
            var path = Path.Combine(Root, gone);
            if (File.Exists(path)) File.Delete(path);
        }
        // SourceFiles changes only after every copy and delete has finished, so a cancelled
        // Refresh keeps the old list.
        SourceFiles = current;
    }

    /// <summary>Puts one file of the copy back to the workspace's version, or deletes it when the workspace has none.</summary>
    public void Restore(string relativePath)
    {
        var from = Path.GetFullPath(Path.Combine(_source, relativePath));
        var to = Path.GetFullPath(Path.Combine(Root, relativePath));
        // A path that resolves outside the copy, such as "../x", throws before anything is copied
        // or deleted.
        if (!to.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new IOException("Path outside the copy.");
        if (File.Exists(from))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(from, to, true);
        }
        else if (File.Exists(to))
        {
            File.Delete(to);
        }
    }

    public void Dispose()
    {
        // Only the first call gets past the exchange, so calls made at the same time delete the
        // folder just once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try
        {
            // Deleting recursively removes links themselves, never what they point at.
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    private string[] Enumerate(CancellationToken token)
    {
        var files = new List<string>();
        var pending = new Stack<string>();
        pending.Push(_source);
        while (pending.TryPop(out var directory))
        {
            token.ThrowIfCancellationRequested();
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                var name = Path.GetFileName(entry);
                var info = new FileInfo(entry);
                // Any entry that is a link, file or folder, is neither listed nor walked into.
                if (info.LinkTarget is not null) continue;
                if ((info.Attributes & FileAttributes.Directory) != 0)
                {
                    if (Skipped.Contains(name) || DependencyDirectories.Contains(name) ||
                        !_includeBuildOutputs && BuildOutputs.Contains(name) ||
                        directory == _source && name == ".garneto")
                        continue;
                    pending.Push(entry);
                    continue;
                }
                // Every entry that reaches this point becomes a relative path with forward
                // slashes, the form that SourceFiles and Restore expect.
                files.Add(Path.GetRelativePath(_source, entry).Replace('\\', '/'));
            }
        }
        files.Sort(StringComparer.Ordinal);
        return files.ToArray();
    }

    private static void CopyTree(string from, string to, CancellationToken token)
    {
        // Every subfolder is created before the files are copied. Creating the target itself
        // afterwards covers a source folder that has no subfolders.
        foreach (var directory in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, directory)));
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            token.ThrowIfCancellationRequested();
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), true);
        }
    }
}
