/*
 * Severity levels in ascending order, Trace as 0 through Critical as 5, so they compare
 * numerically.
 */
namespace GarneTo.Api.Core.Observability;

public enum ObservabilitySeverity
{
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    Critical
}
