using System.Collections.Concurrent;
using GarneTo.Api.Core.Agent.Runtime;

namespace GarneTo.Api.Core.Agent.Approval;

/// <summary>
/// One approved, bounded authority to maintain a named test file for a task.
/// It is deliberately not a directory role: a fresh, blocked action must win the
/// same user approval for a different test path or for ordinary work elsewhere.
/// </summary>
public sealed class TaskTestFileGrantStore
{
    private readonly ConcurrentDictionary<(string TaskId, string Path), byte> _grants = new();

    private static string Normalize(string path)
    {
        // Backslashes become forward slashes and leading "./" segments are removed, so
        // "./tests/a.cs" and "tests\a.cs" give the same key. "../x" and "/x" keep their prefix.
        var normalized = path.Replace('\\', '/');
        while (normalized.StartsWith("./", StringComparison.Ordinal)) normalized = normalized[2..];
        return OperatingSystem.IsWindows() ? normalized.ToUpperInvariant() : normalized;
    }

    /// <summary>
    /// An action that names more than one target never matches, even when every target was granted
    /// on its own.
    /// </summary>
    public bool Allows(ActionRequest action) =>
        action.OwnTestFile
        && action.Targets.Count == 1
        && _grants.ContainsKey((action.TaskId, Normalize(action.Targets[0])));

    /// <summary>
    /// Grants only on an approval given by the user, so that no other verdict
    /// can create this authority.
    /// </summary>
    public void GrantIfApproved(ActionRequest action, ActionDecision? decision)
    {
        // A grant is only created from an approval whose source is the user; any other approver
        // leaves no lasting authority.
        if (action.OwnTestFile
            && action.Targets.Count == 1
            && decision is { Approved: true, Source: ActionDecisionSource.User })
        {
            _grants[(action.TaskId, Normalize(action.Targets[0]))] = 0;
        }
    }

    public void Clear(string taskId)
    {
        foreach (var key in _grants.Keys.Where(key => key.TaskId == taskId).ToArray())
        {
            _grants.TryRemove(key, out _);
        }
    }
}
