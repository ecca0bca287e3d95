/*
 * Keeps plans only in a case-insensitive concurrent dictionary and applies the same lookup and
 * session-selection rules as the file-backed store. PathsEqual is shared with that store.
 */
using System.Collections.Concurrent;
using System.IO;

namespace GarneTo.Api.Core.Agent.Planning;

public sealed class InMemoryAgentPlanStore : IAgentPlanStore
{
    private readonly ConcurrentDictionary<string, AgentPlan> _plans = new(StringComparer.OrdinalIgnoreCase);

    public void Save(AgentPlan plan)
    {
        if (string.IsNullOrWhiteSpace(plan.Id))
        {
            return;
        }

        // Saving a plan with an existing id replaces the stored instance. A blank id is ignored
        // silently.
        _plans[plan.Id] = plan;
    }

    public AgentPlan? TryGet(string planId)
    {
        if (string.IsNullOrWhiteSpace(planId))
        {
            return null;
        }

        return _plans.TryGetValue(planId, out var plan) ? plan : null;
    }

    public AgentPlan? TryGetLatestBySession(string sessionId, string? workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return null;
        }

        // Filters by session ignoring case, accepts any workspace when either root is blank, and
        // returns the plan updated most recently, or null.
        return _plans.Values
            .Where(plan => string.Equals(plan.SessionId, sessionId, StringComparison.OrdinalIgnoreCase))
            .Where(plan => string.IsNullOrWhiteSpace(workspaceRoot)
                || string.IsNullOrWhiteSpace(plan.WorkspaceRoot)
                || PathsEqual(plan.WorkspaceRoot, workspaceRoot))
            .OrderByDescending(plan => plan.UpdatedAtUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Resolves both paths to full form, trims trailing slashes and backslashes, and compares them
    /// ignoring case, so "/w/proj/" equals "/w/proj". Relative paths resolve against the current
    /// directory. If resolution throws, the raw strings are compared ignoring case.
    /// </summary>
    internal static bool PathsEqual(string left, string right)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(left).TrimEnd('/', '\\'),
                Path.GetFullPath(right).TrimEnd('/', '\\'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}
