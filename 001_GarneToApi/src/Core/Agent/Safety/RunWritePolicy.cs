namespace GarneTo.Api.Core.Agent.Safety;

/// <summary>
/// The run's write fence. While the current run's intent forbids changes, every writer is refused
/// and told which path it may not write; otherwise writes pass.
/// </summary>
public static class RunWritePolicy
{
    private static readonly AsyncLocal<bool> Forbidden = new();

    /// <summary>True while the current run may read and answer but not change the workspace.</summary>
    public static bool ChangesForbidden => Forbidden.Value;

    public static bool MayWrite(string path, string writer, out string refusal)
    {
        refusal = ChangesForbidden
            ? $"{writer} did not write {path}: this run was asked not to change any file."
            : string.Empty;
        return !ChangesForbidden;
    }
}
