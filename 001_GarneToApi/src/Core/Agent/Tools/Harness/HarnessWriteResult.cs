namespace GarneTo.Api.Core.Agent.Tools.Harness;

/// <summary>
/// Result of a harness-managed write attempt: either the written relative path and
/// byte count, or an error message.
/// </summary>
public sealed record HarnessWriteResult(bool Succeeded, string? RelativePath, int Bytes, string? Error)
{
    /// <summary>
    /// Success carries the path and byte count, and Error is always null.
    /// </summary>
    public static HarnessWriteResult Written(string relativePath, int bytes) =>
        new(true, relativePath, bytes, Error: null);

    /// <summary>
    /// Failure carries only the message: the path is null and Bytes is zero.
    /// </summary>
    public static HarnessWriteResult Failed(string error) =>
        new(false, RelativePath: null, Bytes: 0, error);
}
