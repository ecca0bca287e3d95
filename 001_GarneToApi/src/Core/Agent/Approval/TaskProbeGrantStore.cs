/*
 * Records which task may probe which workspace, keyed by task id and a normalized root. It also
 * tests whether an action request stays inside its declared probe scope.
 */
using System.Collections.Concurrent;
using GarneTo.Api.Contracts;

namespace GarneTo.Api.Core.Agent.Approval;

/// <summary>
/// One narrow, task-scoped grant: this task may probe this exact workspace.
/// </summary>
public sealed class TaskProbeGrantStore
{
    private readonly ConcurrentDictionary<(string TaskId, string Root), byte> _grants = new();

    private static string Root(string path)
    {
        // The path is made absolute and its trailing separator dropped, then upper-cased on
        // Windows, so "C:\repo\" and "c:\repo" share one key.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return OperatingSystem.IsWindows() ? root.ToUpperInvariant() : root;
    }

    /// <summary>True when this task already holds a probe grant for this workspace.</summary>
    public bool Allows(string taskId, string workspaceRoot) =>
        _grants.ContainsKey((taskId, Root(workspaceRoot)));

    public void Grant(string taskId, string workspaceRoot) =>
        _grants[(taskId, Root(workspaceRoot))] = 0;

    public void Clear(string taskId)
    {
        foreach (var key in _grants.Keys.Where(key => key.TaskId == taskId).ToArray())
        {
            _grants.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// True only for the same task, the same normalized root, and exactly one run-command part. It
    /// does not consult the stored grants.
    /// </summary>
    public static bool Matches(ActionRequest action, AgentRequest request) =>
        action.ProbeScope is { } scope
        && action.TaskId == request.OwnerTaskId
        && request.Context?.WorkspaceRoot is { Length: > 0 } workspaceRoot
        && Root(scope.WorkspaceRoot) == Root(workspaceRoot)
        && action.Parts.Count == 1
        && action.Parts[0].Category == ActionCategory.RunCommand;
}
