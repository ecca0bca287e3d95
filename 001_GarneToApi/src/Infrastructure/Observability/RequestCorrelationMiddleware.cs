using System.Text.RegularExpressions;
using GarneTo.Api.Core.Observability;

namespace GarneTo.Api.Infrastructure.Observability;

/// <summary>
/// Gives each request its id: the caller's X-Request-Id when it is a short plain token, else a new
/// one. The id becomes the request's observability context and trace identifier and is echoed in
/// X-Request-Id, with X-Correlation-Id (the caller's, else the request id) beside it.
/// </summary>
public sealed partial class RequestCorrelationMiddleware(RequestDelegate next, IObservabilityContextAccessor contextAccessor)
{
    public const string RequestIdHeader = "X-Request-Id";
    public const string CorrelationIdHeader = "X-Correlation-Id";

    public async Task InvokeAsync(HttpContext context)
    {
        var requestId = Safe(context.Request.Headers[RequestIdHeader].ToString()) ?? Guid.NewGuid().ToString("N");
        var correlationId = Safe(context.Request.Headers[CorrelationIdHeader].ToString()) ?? requestId;
        context.TraceIdentifier = requestId;
        contextAccessor.Current = new ObservabilityContext(requestId, context.User.Identity?.Name);
        context.Response.OnStarting(() =>
        {
            context.Response.Headers[RequestIdHeader] = requestId;
            context.Response.Headers[CorrelationIdHeader] = correlationId;
            return Task.CompletedTask;
        });
        await next(context);
    }

    private static string? Safe(string value)
        => value.Length is > 0 and <= 128 && PlainToken().IsMatch(value) ? value : null;

    [GeneratedRegex("^[A-Za-z0-9._-]+$")]
    private static partial Regex PlainToken();
}
