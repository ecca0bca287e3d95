/*
 * Checks AppSmokeProof against a local server that answers 404 for /missing and 200 with HTML
 * everywhere else. The result carries a verdict of "holds", "refuted" or "couldNotRun", a reason,
 * and one execution per route actually requested.
 */
using GarneTo.Api.Core.Agent.Verification;
using GarneToApi.Tests.Infrastructure;
using Xunit;

namespace GarneToApi.Tests.Verification;

public class AppSmokeProofTests
{
    [Fact]
    public async Task Smoke_holds_when_every_route_answers_200_with_a_body_and_stops_at_the_first_failing_route()
    {
        using var server = new LoopbackServer(seen => seen.PathAndQuery == "/missing"
            ? (404, "text/plain", "no")
            : (200, "text/html", "<h1>ok</h1>"));

        var holds = await AppSmokeProof.CheckAsync("app serves", server.BaseUrl, ["/", "/about"], CancellationToken.None);
        var refuted = await AppSmokeProof.CheckAsync("app serves", server.BaseUrl, ["/missing", "/"], CancellationToken.None);
        // "//example.org/x" is a protocol-relative path that would point at another host, so it is
        // expected to be rejected before any request is sent.
        var foreign = await AppSmokeProof.CheckAsync("app serves", server.BaseUrl, ["//example.org/x"], CancellationToken.None);

        Assert.Equal("holds", holds.Verdict);
        Assert.Equal(2, holds.Executions.Count);
        Assert.Equal(("refuted", "httpSmokeFailed"), (refuted.Verdict, refuted.Reason));
        Assert.Single(refuted.Executions);
        Assert.Equal(("couldNotRun", "invalidSmokeRoutes"), (foreign.Verdict, foreign.Reason));
        // Three requests in total: two from the holding check, one from the refuted check, which
        // stops after /missing, and none from the foreign route.
        Assert.Equal(3, server.Requests.Count);
    }
}
