using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace GarneTo.Api.Core.Agent.Interjection;

/// <summary>
/// One reader at a time per task and queue: a second drain of the same task's messages waits until
/// the first disposes its ownership, so no message is read twice or read out of order.
/// </summary>
internal static class MessageReaderOwnership
{
    private static readonly ConditionalWeakTable<IAgentInterjectionQueue, ConcurrentDictionary<string, SemaphoreSlim>> Readers = new();

    public static async Task<IDisposable> AcquireAsync(IAgentInterjectionQueue queue, string taskId, CancellationToken cancellationToken)
    {
        var gate = Readers.GetOrCreateValue(queue).GetOrAdd(taskId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Ownership(gate);
    }

    private sealed class Ownership(SemaphoreSlim gate) : IDisposable
    {
        private SemaphoreSlim? _gate = gate;

        public void Dispose() => Interlocked.Exchange(ref _gate, null)?.Release();
    }
}
