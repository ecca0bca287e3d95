using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Overlaps the wall-clock cost of provider generation with the cost of writing the previous stage.
///
/// A stage can be started in the background against a snapshot of its inputs. When it is consumed, the read-ahead
/// result is used only if its inputs are still unchanged; otherwise it is cancelled, drained, and the stage is
/// generated fresh against the current inputs. At most two read-aheads are in flight at a time.
/// </summary>
internal sealed class ScaffoldGenerationPipeline<T> : IAsyncDisposable
{
    private readonly Dictionary<int, Job> _pending = new();
    private readonly List<Job> _owned = new();
    private readonly CancellationTokenSource _cancel;
    private readonly Microsoft.Extensions.Logging.ILogger? _logger;
    private readonly object _sync = new();
    private bool _closed;

    public ScaffoldGenerationPipeline(
        CancellationToken token = default,
        Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        _cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        _logger = logger;
    }

    /// <summary>
    /// Starts generating stage <paramref name="index"/> in the background against a snapshot of its inputs.
    /// Returns <c>false</c> when that stage is already pending or the pipeline has reached its concurrency limit;
    /// the caller must then generate inline. Throws once the pipeline has been disposed.
    /// </summary>
    public bool TryStart(int index, ScaffoldStageRequest request, Func<ScaffoldStageRequest, CancellationToken, Task<T>> generate)
    {
        ScaffoldStageRequest snapshot;
        CancellationTokenSource cancellation;

        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            // The limit is two both for unconsumed read-aheads and for running tasks, since a
            // consumed or invalidated job may still be running.
            if (_pending.ContainsKey(index) || _pending.Count >= 2 ||
                _owned.Count(job => !job.Task.IsCompleted) >= 2)
            {
                return false;
            }

            // Frozen by value: the caller's list is the mutable tree being repaired.
            snapshot = Freeze(request);
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token);
            var token = cancellation.Token;
            // Task.Run keeps the caller's synchronous part of generate off this lock; the run
            // itself ignores cancellation so the task always starts and can be drained.
            var task = Task.Run(() => generate(snapshot, token), CancellationToken.None);
            // The key is computed from the snapshot at start time, so later edits to the caller's
            // lists make it differ on consume.
            var job = new Job(Key(snapshot), cancellation, task);
            _pending.Add(index, job);
            _owned.Add(job);
            _logger?.LogInformation("Scaffold generation read-ahead prepared. stageIndex={StageIndex}", index);
            return true;
        }
    }

    /// <summary>
    /// Consumes <paramref name="index"/> if it was read ahead and its inputs are still unchanged; otherwise cancels
    /// it and generates fresh against the current tree. Either way the result is current.
    /// </summary>
    public async Task<T> GetAsync(int index, ScaffoldStageRequest request, Func<ScaffoldStageRequest, CancellationToken, Task<T>> generate)
    {
        Job? pending;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_closed, this);
            // The job is removed under the lock so exactly one caller consumes or invalidates it.
            _pending.Remove(index, out pending);
        }

        var snapshot = Freeze(request);
        if (pending is not null)
        {
            if (pending.Key == Key(snapshot))
            {
                var consumed = await pending.Task.ConfigureAwait(false);
                // A shutdown during the await wins over a result that finished anyway.
                _cancel.Token.ThrowIfCancellationRequested();
                _logger?.LogInformation("Scaffold generation read-ahead consumed. stageIndex={StageIndex}", index);
                return consumed;
            }

            pending.Cancellation.Cancel();
            try
            {
                // Drain it even though its result is discarded.
                await pending.Task.ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !_cancel.IsCancellationRequested)
            {
                // An intentional invalidation or a failure of the discarded result, unlike an outer shutdown.
            }

            // An outer cancellation rethrows here instead of generating fresh work that would be
            // discarded.
            _cancel.Token.ThrowIfCancellationRequested();
            _logger?.LogInformation("Scaffold generation read-ahead invalidated by changed inputs. stageIndex={StageIndex}", index);
        }

        // Fresh generation runs on the pipeline token, not a per-job source, so only disposal or
        // the outer token can stop it.
        var fresh = await generate(snapshot, _cancel.Token).ConfigureAwait(false);
        _cancel.Token.ThrowIfCancellationRequested();
        return fresh;
    }

    private static ScaffoldStageRequest Freeze(ScaffoldStageRequest request)
    {
        // Snapshot by value, not by reference: the caller's ExistingFiles list is the live mutable one being
        // repaired, and the prefetch task holds this snapshot across the mutation. The strings themselves are
        // immutable; only the containing lists are copied.
        return request with
        {
            ExistingFiles = request.ExistingFiles.ToArray(),
            CreatedPaths = request.CreatedPaths.ToArray(),
            DocumentFolders = request.DocumentFolders?.ToArray(),
            InstalledDotNetSdks = request.InstalledDotNetSdks?.ToArray(),
        };
    }

    private static string Key(ScaffoldStageRequest request) =>
        $"{request.SourceFingerprint}:{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request)))}";

    public async ValueTask DisposeAsync()
    {
        Job[] jobs;
        lock (_sync)
        {
            if (_closed)
            {
                return;
            }

            _closed = true;
            // Every job ever started is drained, including consumed ones, so each per-job token
            // source can be disposed once its task has finished.
            jobs = _owned.ToArray();
        }

        _cancel.Cancel();
        try
        {
            await Task.WhenAll(jobs.Select(job => job.Task)).ConfigureAwait(false);
        }
        catch
        {
            // Cancellation and provider failure are handled by the consuming stage when it was needed.
        }
        finally
        {
            foreach (var job in jobs)
            {
                job.Cancellation.Dispose();
            }

            // The shared source is disposed last, after every linked per-job source is gone.
            _cancel.Dispose();
        }
    }

    private sealed record Job(string Key, CancellationTokenSource Cancellation, Task<T> Task);
}
