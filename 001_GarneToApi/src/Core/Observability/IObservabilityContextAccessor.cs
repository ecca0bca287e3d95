/*
 * Gets and sets the current ObservabilityContext through a single property.
 */
namespace GarneTo.Api.Core.Observability;

public interface IObservabilityContextAccessor
{
    ObservabilityContext Current { get; set; }
}
