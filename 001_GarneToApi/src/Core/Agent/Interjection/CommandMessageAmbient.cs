/*
 * Keeps two per-async-flow values: a flag that asks for continuation to be deferred, and a pair of
 * hooks installed by Bind. Each setter returns a scope that restores the earlier value. RunAsync
 * applies the hooks only to tools in the RunCommand category. It opens a window, runs the
 * operation, and then always awaits Join, even when the operation throws.
 */
using GarneTo.Api.Core.Agent.Approval;
namespace GarneTo.Api.Core.Agent.Interjection;

/// <summary>
/// Task-local bridge between command execution and a single model round.
/// </summary>
public static class CommandMessageAmbient
{
    private static readonly AsyncLocal<bool> Deferred = new();
    private static readonly AsyncLocal<Hooks?> Current = new();

    private sealed record Hooks(Func<IDisposable?> Open, Func<CancellationToken, Task> Join);

    public static bool DefersContinuation => Deferred.Value;

    /// <summary>
    /// The prior value is put back on dispose, not cleared, so nested scopes unwind correctly when
    /// disposed in reverse order.
    /// </summary>
    public static IDisposable DeferContinuation()
    {
        var previous = Deferred.Value;
        Deferred.Value = true;
        return new Scope(() => Deferred.Value = previous);
    }

    public static IDisposable Bind(
        Func<IDisposable?> open,
        Func<CancellationToken, Task> join)
    {
        var previous = Current.Value;
        Current.Value = new Hooks(open, join);
        return new Scope(() => Current.Value = previous);
    }

    public static async Task<T> RunAsync<T>(
        AgentToolDeclaration tool, Func<CancellationToken, Task<T>> operation, CancellationToken token)
    {
        var hooks = Current.Value;
        if (hooks is null ||
            !tool.Categories.Contains(ActionCategory.RunCommand))
        {
            return await operation(token).ConfigureAwait(false);
        }
        // A null window from Open is allowed, because using skips disposal of null.
        using var window = hooks.Open();
        try { return await operation(token).ConfigureAwait(false); }
        finally { await hooks.Join(token).ConfigureAwait(false); }
    }

    private sealed class Scope(Action close) : IDisposable
    {
        private int disposed;
        public void Dispose()
        {
            // Interlocked.Exchange lets the restore action run at most once, even on repeated or
            // concurrent Dispose.
            if (Interlocked.Exchange(ref disposed, 1) == 0) close();
        }
    }
}
