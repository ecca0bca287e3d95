/*
 * Turns paths given as text into absolute paths and checks whether a path lies inside a workspace
 * root. The root is the explicit argument when it is not blank, otherwise the execution context
 * accessor's current workspace root. ResolveAbsolutePath does not test containment;
 * IsUnderWorkspaceRoot is the separate check for that.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class WorkspacePathResolver : IWorkspacePathResolver
{
    private readonly IWorkspaceExecutionContextAccessor _workspaceExecutionContextAccessor;

    public WorkspacePathResolver(IWorkspaceExecutionContextAccessor workspaceExecutionContextAccessor)
    {
        _workspaceExecutionContextAccessor = workspaceExecutionContextAccessor;
    }

    public string ResolveAbsolutePath(string targetPath, string? workspaceRoot = null)
    {
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            throw new ArgumentException("Target path is required.", nameof(targetPath));
        }

        // Both separator kinds are mapped, so mixed input like a/b\c resolves on any platform.
        var normalizedPath = targetPath
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar);

        // A rooted path ignores the workspace root entirely.
        if (Path.IsPathRooted(normalizedPath))
        {
            return Path.GetFullPath(normalizedPath);
        }

        var root = ResolveWorkspaceRoot(workspaceRoot) ?? Directory.GetCurrentDirectory();
        // GetFullPath collapses "..", so "../x" against root /w becomes /x.
        return Path.GetFullPath(Path.Combine(root, normalizedPath));
    }

    public bool IsUnderWorkspaceRoot(string absolutePath, string? workspaceRoot = null)
    {
        var root = ResolveWorkspaceRoot(workspaceRoot);
        // With no root available, every path counts as inside.
        if (string.IsNullOrWhiteSpace(root))
        {
            return true;
        }

        // The trailing separator stops /work from matching /workspace/file, and it means the root
        // itself, written without a separator, is not counted as under it.
        var normalizedRoot = EnsureTrailingSeparator(Path.GetFullPath(root));
        var normalizedCandidate = Path.GetFullPath(absolutePath);
        // Case is ignored only on platforms whose file systems are usually case-insensitive.
        return normalizedCandidate.StartsWith(normalizedRoot, OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    private string? ResolveWorkspaceRoot(string? workspaceRoot)
    {
        var candidate = string.IsNullOrWhiteSpace(workspaceRoot)
            ? _workspaceExecutionContextAccessor.CurrentWorkspaceRoot
            : workspaceRoot;

        if (string.IsNullOrWhiteSpace(candidate))
        {
            return null;
        }

        // A relative root is resolved against the process's current directory.
        return Path.GetFullPath(candidate.Trim());
    }

    private static string EnsureTrailingSeparator(string value)
    {
        if (value.EndsWith(Path.DirectorySeparatorChar) || value.EndsWith(Path.AltDirectorySeparatorChar))
        {
            return value;
        }

        return value + Path.DirectorySeparatorChar;
    }
}
