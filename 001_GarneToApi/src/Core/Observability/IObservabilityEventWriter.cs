/*
 * Writes an observability event; TryWrite reports success as a bool rather than throwing a result.
 */
namespace GarneTo.Api.Core.Observability;

public interface IObservabilityEventWriter
{
    bool TryWrite(ObservabilityEvent observabilityEvent);
}
