using System.Collections.Concurrent;

namespace GarneTo.Api.Core.Agent.Interjection;

/// <summary>
/// The place an interrupted run's completed work lives between the moment it
/// settles and the moment the next run for the same thread picks it up.
/// </summary>
public interface IRunResumeStateStore
{
    void Save(RunResumeState state);

    /// <summary>
    /// Returns the state for this session and workspace, or <c>null</c> when there
    /// is none.
    /// </summary>
    RunResumeState? TryGet(string sessionId, string workspaceRoot);

    void Clear(string sessionId, string workspaceRoot);
}

/// <summary>
/// Keeps a single entry per session and workspace: a fresh run for the same thread
/// replaces whatever an interrupted one left behind, because resuming the older
/// one would bring back stale work onto an unrelated task.
///
/// <para>In-memory: it lives only as long as the process does.</para>
/// </summary>
public sealed class RunResumeStateStore : IRunResumeStateStore
{
    private readonly ConcurrentDictionary<string, RunResumeState> _states
        = new(StringComparer.OrdinalIgnoreCase);

    public void Save(RunResumeState state)
    {
        // An invalid state is ignored without error, so a caller cannot tell that nothing was
        // stored.
        if (state is null)
        {
            return;
        }

        var key = Key(state.SessionId, state.WorkspaceRoot);
        if (key is null)
        {
            return;
        }

        // Saving again for the same session and workspace overwrites the earlier entry, so only
        // the latest state survives.
        _states[key] = state;
    }

    public RunResumeState? TryGet(string sessionId, string workspaceRoot)
    {
        var key = Key(sessionId, workspaceRoot);
        return key is not null && _states.TryGetValue(key, out var state) ? state : null;
    }

    public void Clear(string sessionId, string workspaceRoot)
    {
        var key = Key(sessionId, workspaceRoot);
        if (key is not null)
        {
            _states.TryRemove(key, out _);
        }
    }

    // Null rather than an empty or partial key, so a half-filled entry is never
    // mistaken for a lookup that found one.
    private static string? Key(string sessionId, string workspaceRoot)
        => string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(workspaceRoot)
            ? null
            : $"{sessionId.Trim()}::{workspaceRoot.Trim()}";
}

/// <summary>For hosts and tests that have no place to resume from.</summary>
public sealed class NullRunResumeStateStore : IRunResumeStateStore
{
    private NullRunResumeStateStore()
    {
    }

    public static readonly NullRunResumeStateStore Instance = new();

    public void Save(RunResumeState state)
    {
    }

    /// <summary>
    /// Always reports no state, so every run starts from its original objective.
    /// </summary>
    public RunResumeState? TryGet(string sessionId, string workspaceRoot) => null;

    public void Clear(string sessionId, string workspaceRoot)
    {
    }
}
