using GarneTo.Api.Contracts.Errors;
using GarneTo.Api.Core.Observability;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;

namespace GarneTo.Api.Infrastructure.Observability;

/// <summary>
/// Turns an exception no endpoint handled into an <see cref="ApiProblemDetails"/> body with a
/// stable error code and the request id: exhausted credits 402, a classified provider failure 502
/// with its user-readable reason, a provider that ran out of time or capacity 503, anything else
/// 500 without its message. The exception itself is logged redacted.
/// </summary>
public sealed class ApiExceptionMiddleware(
    RequestDelegate next,
    IObservabilityContextAccessor contextAccessor,
    ILogRedactionService redaction,
    ILogger<ApiExceptionMiddleware> logger)
{
    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await next(context);
        }
        catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
        {
            // The caller went away; there is no one to answer.
        }
        catch (Exception exception) when (!context.Response.HasStarted)
        {
            var (status, code, detail) = exception switch
            {
                ManagedCreditsExhaustedException => (StatusCodes.Status402PaymentRequired, ErrorCodeRegistry.CreditUnavailable, exception.Message),
                LlmConcurrencyException or TimeoutException => (StatusCodes.Status503ServiceUnavailable, ErrorCodeRegistry.ProviderTimeout, exception.Message),
                _ when exception.Data["FailureType"] is string => (StatusCodes.Status502BadGateway, ErrorCodeRegistry.ProviderFailed,
                    ProviderFailureClassification.UserReason(exception) ?? "The model provider could not complete the request."),
                _ => (StatusCodes.Status500InternalServerError, ErrorCodeRegistry.Unexpected, "An unexpected error occurred.")
            };
            logger.LogError("Request failed: {ExceptionType} {Message}", exception.GetType().Name, redaction.Redact(exception.ToString(), 8000));
            var observability = contextAccessor.Current;
            context.Response.StatusCode = status;
            await context.Response.WriteAsJsonAsync(
                new ApiProblemDetails
                {
                    Title = "Request could not be completed",
                    Detail = detail,
                    Status = status,
                    ErrorCode = code,
                    RequestId = observability?.RequestId ?? context.TraceIdentifier,
                    RunId = observability?.RunId
                },
                options: null,
                contentType: "application/problem+json");
        }
    }
}
