using System.Collections.Concurrent;

namespace GarneTo.Api.Core.Agent.Approval;

/// <summary>
/// Tracks task-scoped surface presence. Multiple actions can hold a lease for one
/// interactive task; once the last lease is returned, a grace period runs before
/// the surface counts as ended.
/// </summary>
public sealed class SurfaceLeaseRegistry
{
    /// <summary>Default grace for an unsubscribed live stream to resubscribe.</summary>
    public static readonly TimeSpan DefaultGracePeriod = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Per-task lease bookkeeping. Once Ended completes it stays completed, so Take, Return and
    /// BeginGrace become no-ops for that state and a new Expect call is the only way to reopen the
    /// task.
    /// </summary>
    private sealed class LeaseState
    {
        private readonly object _sync = new();
        private int _holders;
        private CancellationTokenSource? _graceCancellation;

        public LeaseState(bool interactiveExpected)
        {
            InteractiveExpected = interactiveExpected;
            // Continuations run asynchronously so that awaiters of WhenEnded never resume inline
            // while TrySetResult is being called under _sync.
            Ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public bool InteractiveExpected { get; }
        public TaskCompletionSource Ended { get; }

        public void Take()
        {
            lock (_sync)
            {
                // After the surface has ended, taking a lease does not revive it; the holder count
                // stays frozen.
                if (Ended.Task.IsCompleted)
                {
                    return;
                }

                // A new holder cancels any running grace timer, so a stream that resubscribes
                // within the grace keeps the surface alive.
                _graceCancellation?.Cancel();
                _graceCancellation?.Dispose();
                _graceCancellation = null;
                _holders++;
            }
        }

        public void Return(TimeSpan gracePeriod)
        {
            CancellationToken token;
            lock (_sync)
            {
                // The guard keeps the count from going negative if a return arrives without a
                // matching take.
                if (_holders > 0)
                {
                    _holders--;
                }

                // Only the last returned lease starts a grace; with holders still present, or
                // after the end, nothing is scheduled.
                if (_holders > 0 || Ended.Task.IsCompleted)
                {
                    return;
                }

                _graceCancellation?.Cancel();
                _graceCancellation?.Dispose();
                // Any earlier timer is replaced, so at most one grace countdown can complete the
                // surface.
                _graceCancellation = new CancellationTokenSource();
                token = _graceCancellation.Token;
            }

            // The timer is started outside the lock and not awaited; it completes Ended unless its
            // token is cancelled first.
            _ = EndAfterGraceAsync(gracePeriod, token);
        }

        public void BeginGrace(TimeSpan gracePeriod)
        {
            CancellationToken token;
            lock (_sync)
            {
                // Grace applies only to interactive tasks that are still open and have no holders.
                if (!InteractiveExpected || Ended.Task.IsCompleted || _holders > 0)
                {
                    return;
                }

                _graceCancellation?.Cancel();
                _graceCancellation?.Dispose();
                _graceCancellation = new CancellationTokenSource();
                token = _graceCancellation.Token;
            }

            _ = EndAfterGraceAsync(gracePeriod, token);
        }

        public void Release()
        {
            lock (_sync)
            {
                _graceCancellation?.Cancel();
                _graceCancellation?.Dispose();
                _graceCancellation = null;
                Ended.TrySetResult();
            }
        }

        private async Task EndAfterGraceAsync(TimeSpan gracePeriod, CancellationToken cancellationToken)
        {
            try
            {
                // A zero grace still goes through Task.Delay, so Ended completes asynchronously
                // rather than inside the caller.
                await Task.Delay(gracePeriod, cancellationToken).ConfigureAwait(false);
                Ended.TrySetResult();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                /* A new lease went live before the grace elapsed. */
            }
        }
    }

    /// <summary>
    /// Dispose swaps the callback out atomically, so disposing the same lease twice returns it only
    /// once and cannot decrement the count twice.
    /// </summary>
    private sealed class Lease : IDisposable
    {
        private Action? _release;

        public Lease(Action release)
        {
            _release = release;
        }

        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }

    /// <summary>
    /// Shared no-op lease for unknown or non-interactive tasks; disposing it changes nothing.
    /// </summary>
    private sealed class EmptyLease : IDisposable
    {
        public static EmptyLease Instance { get; } = new();

        public void Dispose()
        {
        }
    }

    private readonly ConcurrentDictionary<string, LeaseState> _leases = new(StringComparer.Ordinal);
    private readonly TimeSpan _gracePeriod;

    public SurfaceLeaseRegistry() : this(DefaultGracePeriod) { }

    public SurfaceLeaseRegistry(TimeSpan gracePeriod)
    {
        // Zero is accepted and ends the surface as soon as the last lease is returned.
        if (gracePeriod < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(gracePeriod));
        }

        _gracePeriod = gracePeriod;
    }

    /// <summary>
    /// Declares a task's surface expectation. A fresh declaration supersedes a
    /// stale one for the same task id (for example after a service restart the
    /// client re-declares with its current posture).
    /// </summary>
    public void Expect(string taskId, bool interactiveSurfaceExpected)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        var state = new LeaseState(interactiveSurfaceExpected);
        // The superseded state is released, so anyone still awaiting its Ended task resumes rather
        // than waiting forever.
        if (_leases.TryRemove(taskId, out var previous))
        {
            previous.Release();
        }

        _leases[taskId] = state;
        if (interactiveSurfaceExpected)
        {
            // An interactive task starts its grace at once, so it ends unless a lease is taken
            // within the grace period.
            state.BeginGrace(_gracePeriod);
        }
    }

    /// <summary>
    /// Holds one action's right to use the interactive surface. Multiple concurrent
    /// actions can hold leases at the same time.
    /// </summary>
    public IDisposable Take(string taskId)
    {
        if (!_leases.TryGetValue(taskId, out var state) || !state.InteractiveExpected)
        {
            return EmptyLease.Instance;
        }

        state.Take();
        // The lease captures this state instance, so after a re-Expect, returning an old lease
        // affects only the released state.
        return new Lease(() => state.Return(_gracePeriod));
    }

    /// <summary>
    /// Resolves when the task's interactive surface has been released or its
    /// resubscribe grace elapsed.
    /// </summary>
    public Task WhenEnded(string taskId)
    {
        // Unknown tasks and tasks without an interactive surface have nothing to wait for.
        if (!_leases.TryGetValue(taskId, out var state) || !state.InteractiveExpected)
        {
            return Task.CompletedTask;
        }

        return state.Ended.Task;
    }

    /// <summary>Asserts the task's end immediately.</summary>
    public void Release(string taskId)
    {
        // An unknown task id is ignored.
        if (_leases.TryGetValue(taskId, out var state))
        {
            state.Release();
        }
    }
}
