/*
 * Turns an AuthException thrown from an MVC action into a 400 problem response with error code
 * authentication_failed. The response carries the exception message plus the current request and
 * run IDs.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using GarneTo.Api.Contracts.Errors;
using GarneTo.Api.Core.Observability;

namespace GarneTo.Api.Infrastructure.Auth;

public sealed class AuthExceptionFilter : IExceptionFilter
{
    private readonly IObservabilityContextAccessor _contextAccessor;

    public AuthExceptionFilter(IObservabilityContextAccessor contextAccessor)
    {
        _contextAccessor = contextAccessor;
    }

    public void OnException(ExceptionContext context)
    {
        // Other exceptions are left unhandled, so later filters or middleware deal with them.
        if (context.Exception is not AuthException ex)
        {
            return;
        }

        context.Result = new BadRequestObjectResult(CreateProblem("authentication_failed", "Request could not be completed", ex.Message, 400));
        context.ExceptionHandled = true;
    }

    private ApiProblemDetails CreateProblem(string code, string title, string detail, int status)
    {
        // With no current observability context, RequestId becomes "unavailable" and RunId stays
        // null.
        var context = _contextAccessor.Current;
        return new ApiProblemDetails
        {
            Title = title,
            Detail = detail,
            Status = status,
            ErrorCode = code,
            RequestId = context?.RequestId ?? "unavailable",
            RunId = context?.RunId
        };
    }
}
