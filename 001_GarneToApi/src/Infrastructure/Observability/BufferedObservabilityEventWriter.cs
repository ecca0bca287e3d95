using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Observability;

namespace GarneTo.Api.Infrastructure.Observability;

/// <summary>Counts what the event writer accepted and what it had to drop.</summary>
public sealed class ObservabilityHealth
{
    private long _accepted;
    private long _dropped;

    public long Accepted => Interlocked.Read(ref _accepted);

    public long Dropped => Interlocked.Read(ref _dropped);

    internal void RecordAccepted() => Interlocked.Increment(ref _accepted);

    internal void RecordDropped() => Interlocked.Increment(ref _dropped);
}

/// <summary>
/// Holds the latest events in a bounded in-process buffer and logs each one at debug level. An
/// event with an invalid name is refused; when the buffer is full the oldest event gives way. Both
/// count as dropped. Metadata is cut to the keys the storage policy allows.
/// </summary>
public sealed class BufferedObservabilityEventWriter(
    ObservabilityMetadataPolicy metadataPolicy,
    ObservabilityHealth health,
    IOptions<ObservabilityOptions> options,
    ILogger<BufferedObservabilityEventWriter> logger) : IObservabilityEventWriter
{
    private readonly ConcurrentQueue<ObservabilityEvent> _buffer = new();

    public IReadOnlyList<ObservabilityEvent> Buffered => _buffer.ToArray();

    public bool TryWrite(ObservabilityEvent observabilityEvent)
    {
        if (observabilityEvent is null || !ObservabilityEvent.IsValidName(observabilityEvent.Name))
        {
            health.RecordDropped();
            return false;
        }

        var stored = observabilityEvent with { Metadata = metadataPolicy.ForStorage(observabilityEvent.Metadata) };
        _buffer.Enqueue(stored);
        health.RecordAccepted();
        while (_buffer.Count > options.Value.EventBufferCapacity && _buffer.TryDequeue(out _))
        {
            health.RecordDropped();
        }

        logger.LogDebug(
            "Observability event {EventName} category={Category} success={Success} provider={Provider} model={Model} durationMs={DurationMs} runId={RunId}",
            stored.Name,
            stored.Category,
            stored.Success,
            stored.Provider,
            stored.Model,
            stored.DurationMs,
            stored.RunId);
        return true;
    }
}
