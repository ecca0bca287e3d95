namespace GarneTo.Contracts.Common;

/// <summary>
/// TraceId (the request's trace identifier, as the worker sets it) is optional so errors raised
/// outside a request can still be serialized.
/// </summary>
public sealed record ApiError(string Code, string Message, string? TraceId = null);
public sealed record EndpointOwnership(string Operation, string Owner, string Method, string RouteTemplate);
public sealed record CorrelationContext(string CorrelationId)
{
    /// <summary>
    /// Header names are case-insensitive in HTTP, but this constant is the single spelling both
    /// sides should send.
    /// </summary>
    public const string HeaderName = "x-garneto-correlation-id";
    /// <summary>
    /// "N" format gives 32 hex digits without hyphens, e.g. a 36-character GUID becomes 32
    /// characters.
    /// </summary>
    public static CorrelationContext New() => new(Guid.NewGuid().ToString("N"));
}
