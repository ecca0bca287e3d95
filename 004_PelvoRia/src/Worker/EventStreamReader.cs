/*
 * Yields worker task events from newline-delimited JSON read through a connect delegate. When a
 * stream ends without a terminal event, the reader waits and then reconnects. Events whose
 * sequence number has already been passed are skipped, so a reconnect that replays earlier events
 * does not yield duplicates. Enumeration ends after a "completed" or "failed" event, or when
 * cancellation is requested.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarneTo.Contracts.Worker;

namespace PelvoRia.Worker;

public sealed class EventStreamReader
{
    private readonly Func<CancellationToken, Task<Stream>> io;
    private readonly TimeSpan retryDelay;

    public EventStreamReader(Func<CancellationToken, Task<Stream>> connect, TimeSpan? reconnectDelay = null)
    {
        io = connect;
        retryDelay = reconnectDelay ?? TimeSpan.FromMilliseconds(250);
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public async IAsyncEnumerable<WorkerTaskEvent> ReadAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // This value is kept across reconnects. For example, if the first stream yields 1 to 3 and
        // the next one replays 1 to 5, only 4 and 5 are yielded. Because it starts at 0, an event
        // with sequence 0 or below is never yielded.
        long lastSequence = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            bool reachedTerminal = false;
            Stream stream = await io(cancellationToken);
            await using (stream)
            using (StreamReader reader = new(stream))
            {
                while (await reader.ReadLineAsync(cancellationToken) is { } line)
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;
                    // Web defaults make property matching case-insensitive. A line holding JSON
                    // null throws here, and malformed JSON throws too, which ends the enumeration.
                    WorkerTaskEvent item = JsonSerializer.Deserialize<WorkerTaskEvent>(line, Json)
                        ?? throw new InvalidDataException("Worker event stream returned an empty event.");
                    if (item.Sequence <= lastSequence)
                        continue;
                    lastSequence = item.Sequence;
                    yield return item;
                    if (item.EventType is "completed" or "failed")
                    {
                        reachedTerminal = true;
                        // The break leaves the using blocks, so the stream is disposed before the
                        // yield break below.
                        break;
                    }
                }
            }
            if (reachedTerminal)
                yield break;
            // A cancellation during this delay throws rather than ending the loop quietly.
            await Task.Delay(retryDelay, cancellationToken);
        }
    }
}
