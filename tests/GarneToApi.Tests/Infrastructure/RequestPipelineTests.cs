/*
 * Runs RequestCorrelationMiddleware around ApiExceptionMiddleware, with the inner next delegate
 * throwing a chosen exception, and parses the JSON problem body that comes out. The test checks
 * three exception kinds. Exhausted managed credits give status 402 with error code
 * credit_unavailable. A provider 401 gives 502 with a message naming the provider and the rejected
 * key. Any other exception gives unexpected_error without leaking its message. A well-formed
 * caller request id is echoed, and a malformed one is replaced.
 */
using System.Text.Json;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.Observability;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GarneToApi.Tests.Infrastructure;

public sealed class RequestPipelineTests
{
    /// <summary>
    /// The correlation middleware is outermost and shares the accessor with the exception
    /// middleware, so the request id is set before the inner one writes the problem body that
    /// carries it.
    /// </summary>
    private static async Task<(HttpContext Context, JsonElement Body)> RunAsync(Exception thrown, string? requestId = null)
    {
        var accessor = new ObservabilityContextAccessor();
        // A MemoryStream body lets the written response be rewound and parsed afterwards.
        var context = new DefaultHttpContext { Response = { Body = new MemoryStream() } };
        if (requestId is not null)
        {
            context.Request.Headers[RequestCorrelationMiddleware.RequestIdHeader] = requestId;
        }

        var failing = new ApiExceptionMiddleware(_ => throw thrown, accessor, new LogRedactionService(), NullLogger<ApiExceptionMiddleware>.Instance);
        await new RequestCorrelationMiddleware(failing.InvokeAsync, accessor).InvokeAsync(context);
        // The body was just written, so the stream must be rewound before JsonDocument can read
        // it.
        context.Response.Body.Position = 0;
        return (context, JsonDocument.Parse(context.Response.Body).RootElement);
    }

    [Fact]
    public async Task Unhandled_failures_become_problem_details_under_the_callers_request_id()
    {
        var (credits, creditsBody) = await RunAsync(new ManagedCreditsExhaustedException("you are out of credits"), "req-42");
        // No request id is passed here, and the raw message carries an api_key fragment; only the
        // friendly detail naming DeepSeek is asserted.
        var (provider, providerBody) = await RunAsync(ProviderFailureClassification.Failure(401, "status 401 api_key=sk-secret", "DeepSeek"));
        var (_, unexpectedBody) = await RunAsync(new InvalidOperationException("internal detail"), "bad id with spaces");

        Assert.Equal(402, credits.Response.StatusCode);
        Assert.Equal(("credit_unavailable", "req-42"), (creditsBody.GetProperty("errorCode").GetString(), creditsBody.GetProperty("requestId").GetString()));
        Assert.Equal(502, provider.Response.StatusCode);
        Assert.Contains("DeepSeek did not accept your API key", providerBody.GetProperty("detail").GetString());
        Assert.Equal("unexpected_error", unexpectedBody.GetProperty("errorCode").GetString());
        // The exception's own message must not appear anywhere in the raw JSON.
        Assert.DoesNotContain("internal detail", unexpectedBody.GetRawText());
        // An id containing spaces is not echoed back, so some other id is written instead.
        Assert.NotEqual("bad id with spaces", unexpectedBody.GetProperty("requestId").GetString());
    }
}
