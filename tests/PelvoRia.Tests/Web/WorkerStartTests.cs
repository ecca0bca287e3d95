using System.Net;
using PelvoRia.Worker;
using Xunit;

namespace PelvoRia.Tests.Web;

/// <summary>
/// The built worker, started the way the command line starts its own: from the source checkout,
/// on a free loopback port with a fresh secret and data directory.
/// </summary>
public sealed class WorkerStartTests
{
    [Fact]
    public async Task The_worker_the_command_line_starts_answers_its_health_and_refuses_a_request_without_the_secret()
    {
        var data = Path.Combine(Path.GetTempPath(), "garneto-worker-" + Guid.NewGuid().ToString("N"));
        await using var worker = await WorkerProcess.StartAsync(new WorkerProcessOptions
        {
            SourceCheckoutRoot = WorkerProcess.FindSourceCheckout(AppContext.BaseDirectory),
            DataDirectory = data,
            CloudGatewayBaseUrl = "http://127.0.0.1:9"
        }, CancellationToken.None);
        using var http = new HttpClient();

        using var health = new HttpRequestMessage(HttpMethod.Get, worker.Connection.BaseUrl + "/worker/v1/health");
        health.Headers.Add("X-GarneTo-Worker-Secret", worker.Connection.Secret);
        using var healthy = await http.SendAsync(health);
        using var refused = await http.GetAsync(worker.Connection.BaseUrl + "/worker/v1/health");

        Assert.Equal(HttpStatusCode.OK, healthy.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.True(Directory.Exists(data));
    }
}
