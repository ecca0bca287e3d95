using GarneTo.Api.Contracts;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// Opens workspace files for one run: only under the root it was begun for, never through a link,
/// and only files no larger than the limit given.
/// </summary>
public sealed class OpenPathGate
{
    private readonly string _root;
    private readonly CancellationToken _token;

    private OpenPathGate(string root, CancellationToken token)
    {
        _root = root;
        _token = token;
    }

    public static OpenPathGate BeginForRun(string root, CancellationToken token) => new(Path.GetFullPath(root), token);

    /// <summary>The largest file a request's workspace capture reads; 512 KiB when it names none.</summary>
    public static long LimitBytes(AgentRequest request) => request.WorkspaceSnapshot?.MaxFileBytes ?? 512 * 1024;

    /// <summary>
    /// The file's text, or null when the root is not this run's, the path is missing, outside the
    /// root or through a link, or the file is over <paramref name="limitBytes"/>.
    /// </summary>
    public string? ReadText(string root, string? relativePath, long limitBytes)
    {
        _token.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(relativePath) || Path.GetFullPath(root) != _root ||
            !PromotionSnapshot.SafeTarget(_root, relativePath, out var full) || !File.Exists(full) ||
            new FileInfo(full).Length > limitBytes)
            return null;
        try { return File.ReadAllText(full); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }
}
