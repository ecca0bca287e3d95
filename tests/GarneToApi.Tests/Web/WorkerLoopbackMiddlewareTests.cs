/*
 * Runs TransitionalWorkerLoopbackMiddleware on hand-built contexts to find which combinations of
 * remote address, Host header and launch secret reach the next delegate. Each call returns the
 * response status together with whether the next delegate ran.
 */
using System.Net;
using GarneTo.Api.Controllers.Worker;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace GarneToApi.Tests.Web;

public sealed class WorkerLoopbackMiddlewareTests
{
    private const string Secret = "0123456789abcdef0123456789abcdef";

    private static async Task<(int Status, bool Passed)> SendAsync(string remote, string host, string? secret)
    {
        var passed = false;
        var middleware = new TransitionalWorkerLoopbackMiddleware(
            _ => { passed = true; return Task.CompletedTask; },
            Microsoft.Extensions.Options.Options.Create(new WorkerLaunchOptions { Secret = Secret }));
        // The response body is a MemoryStream so the middleware can write a refusal without a real
        // server behind it.
        var context = new DefaultHttpContext { Response = { Body = new MemoryStream() } };
        context.Connection.RemoteIpAddress = IPAddress.Parse(remote);
        context.Request.Host = new HostString(host);
        // Passing null leaves the secret header out entirely, which is a different case from
        // sending a wrong value.
        if (secret is not null) context.Request.Headers[WorkerLaunchOptions.SecretHeader] = secret;
        await middleware.InvokeAsync(context);
        return (context.Response.StatusCode, passed);
    }

    [Fact]
    public async Task Only_loopback_requests_for_a_loopback_host_with_the_launch_secret_reach_the_worker()
    {
        // A request that passes keeps the default status of 200, because the next delegate writes
        // nothing.
        Assert.Equal((200, true), await SendAsync("127.0.0.1", "127.0.0.1:5000", Secret));
        Assert.Equal((200, true), await SendAsync("::1", "localhost:5000", Secret));
        // A missing secret and a secret one character short both give 401.
        Assert.Equal((401, false), await SendAsync("127.0.0.1", "localhost", null));
        Assert.Equal((401, false), await SendAsync("127.0.0.1", "localhost", Secret[..^1]));
        // With the right secret, a host name that is not loopback gives 403, and so does a remote
        // address that is not loopback.
        Assert.Equal((403, false), await SendAsync("127.0.0.1", "worker.example.test", Secret));
        Assert.Equal((403, false), await SendAsync("10.0.0.5", "localhost", Secret));
    }
}
