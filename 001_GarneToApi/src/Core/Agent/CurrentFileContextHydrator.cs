/*
 * Loads the live text of one workspace file into a CodeContextSection for the agent's context.
 * TryHydrate rejects the request, returning false with a reason, when the target path is blank, is
 * absent from a non-empty approved scope, cannot be resolved, resolves outside the workspace root,
 * or names no existing file. On success it reads the whole file, counts its lines and hashes the
 * text through the injected hash service.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Patching;

namespace GarneTo.Api.Core.Agent;

public sealed class CurrentFileContextHydrator : ICurrentFileContextHydrator
{
    private readonly IWorkspacePathResolver _workspacePathResolver;
    private readonly IContentHashService _contentHashService;

    public CurrentFileContextHydrator(
        IWorkspacePathResolver workspacePathResolver,
        IContentHashService contentHashService)
    {
        _workspacePathResolver = workspacePathResolver;
        _contentHashService = contentHashService;
    }

    public bool TryHydrate(
        string? workspaceRoot,
        string? targetPath,
        IReadOnlyList<string>? approvedScope,
        out CodeContextSection? section,
        out string? failureReason)
    {
        section = null;
        failureReason = null;

        if (string.IsNullOrWhiteSpace(targetPath))
        {
            failureReason = "Target path is missing.";
            return false;
        }

        var normalizedTargetPath = NormalizePath(targetPath);
        // A null scope becomes empty, and entries that are blank after normalizing are dropped, so
        // an empty or all-blank scope lets any target through this check.
        var normalizedApprovedScope = (approvedScope ?? Array.Empty<string>())
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToArray();

        // Both sides are normalized and compared ignoring case, so "src\\App.cs" matches a scope
        // entry of "src/app.cs".
        if (normalizedApprovedScope.Length > 0 &&
            !normalizedApprovedScope.Contains(normalizedTargetPath, StringComparer.OrdinalIgnoreCase))
        {
            failureReason = "Target path is outside approved scope.";
            return false;
        }

        string absolutePath;
        try
        {
            absolutePath = _workspacePathResolver.ResolveAbsolutePath(targetPath, workspaceRoot);
        }
        catch (Exception ex)
        {
            // Resolver exceptions are not rethrown; the call returns false with the exception
            // message as the reason.
            failureReason = ex.Message;
            return false;
        }

        if (!_workspacePathResolver.IsUnderWorkspaceRoot(absolutePath, workspaceRoot))
        {
            failureReason = "Target path resolved outside workspace root.";
            return false;
        }

        if (!File.Exists(absolutePath))
        {
            failureReason = "Target file does not exist in workspace.";
            return false;
        }

        var content = File.ReadAllText(absolutePath);
        var totalLines = CountLines(content);

        section = new CodeContextSection
        {
            Path = normalizedTargetPath,
            Purpose = "current_target_file",
            StartLine = 1,
            EndLine = totalLines,
            Content = content,
            ContentHash = _contentHashService.Compute(content),
            Source = "live_workspace_file"
        };

        return true;
    }

    /// <summary>
    /// Null or empty text counts as one line. CRLF is folded to LF before splitting, so "a\r\nb\n"
    /// splits into "a", "b" and "", giving 3; a trailing newline adds one line.
    /// </summary>
    private static int CountLines(string? content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return 1;
        }

        return content
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n')
            .Length;
    }

    /// <summary>
    /// Only swaps backslashes for forward slashes and trims whitespace; blank input becomes the
    /// empty string.
    /// </summary>
    private static string NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        return path.Replace('\\', '/').Trim();
    }
}
