/*
 * Each BackgroundWorkKind maps to one thread-pool task that first takes a slot from a shared
 * semaphore, and every task observes one linked cancellation source. Start returns the existing
 * task when the kind is already present, and Find and JoinAsync only read the map. Disposal closes
 * the map, cancels, waits for every tracked task and then frees the source and semaphore.
 */
namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Bounded ownership and shutdown for background stages that serve one task.
/// At most one stage of each kind exists and at most four may execute together.
/// </summary>
internal sealed class TaskBackgroundWork : IAsyncDisposable, IDisposable
{
    private readonly CancellationTokenSource _cancel;
    private readonly SemaphoreSlim _slots;
    private readonly Dictionary<BackgroundWorkKind, Task> _tasks = [];
    private readonly object _sync = new();
    private bool _closed;

    public TaskBackgroundWork(
        CancellationToken cancellationToken = default,
        int concurrency = 4)
    {
        // Linked so that both outer cancellation and disposal cancel the work.
        _cancel = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        _slots = new SemaphoreSlim(Math.Clamp(concurrency, 1, 4));
    }

    public Task<T> Start<T>(
        BackgroundWorkKind kind,
        Func<CancellationToken, Task<T>> work)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            if (_tasks.TryGetValue(kind, out var running))
            {
                // A repeated Start ignores its new delegate. A different T throws
                // InvalidCastException.
                return (Task<T>)running;
            }

            // If cancellation happens before a slot is taken, the work never runs and no slot is
            // released, because Release sits only inside the inner try.
            var task = Task.Run(async () =>
            {
                await _slots.WaitAsync(_cancel.Token).ConfigureAwait(false);
                try
                {
                    return await work(_cancel.Token).ConfigureAwait(false);
                }
                finally
                {
                    _slots.Release();
                }
            }, _cancel.Token);
            _tasks.Add(kind, task);
            return task;
        }
    }

    public Task<T>? Find<T>(BackgroundWorkKind kind)
    {
        lock (_sync)
        {
            return _tasks.TryGetValue(kind, out var task)
                ? (Task<T>)task
                : null;
        }
    }

    public Task JoinAsync()
    {
        lock (_sync)
        {
            // Snapshots the tasks under the lock, so stages started later are not awaited.
            return Task.WhenAll(_tasks.Values.ToArray());
        }
    }

    public void Dispose()
    {
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    public async ValueTask DisposeAsync()
    {
        Task[] tracked;
        lock (_sync)
        {
            if (_closed)
            {
                return;
            }

            _closed = true;
            tracked = _tasks.Values.ToArray();
        }

        // Cancels outside the lock, and waits for every task before disposing so that their
        // finally blocks do not release a semaphore that is already disposed.
        _cancel.Cancel();
        try
        {
            await Task.WhenAll(tracked).ConfigureAwait(false);
        }
        catch
        {
            // The owning stage already receives and reports its own failure.
        }
        finally
        {
            _cancel.Dispose();
            _slots.Dispose();
        }
    }
}
