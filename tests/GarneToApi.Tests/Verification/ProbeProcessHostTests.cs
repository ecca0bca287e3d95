/*
 * Checks the probe process host's entry point, which decodes a base64 JSON envelope and starts
 * only allowed runtimes. The child's exit code is passed back, and 2 is returned when the host
 * refuses.
 */
using System.Text.Json;
using GarneTo.Api.Core.Agent.Verification;
using Xunit;

namespace GarneToApi.Tests.Verification;

public class ProbeProcessHostTests
{
    // The envelope as EndpointProofRunner writes it: [runtime, JSON-quoted arguments joined by spaces].
    private static string Envelope(string runtime, params string[] arguments) => Convert.ToBase64String(
        JsonSerializer.SerializeToUtf8Bytes(new[] { runtime, string.Join(" ", arguments.Select(argument => JsonSerializer.Serialize(argument))) }));

    [Fact]
    public async Task Probe_host_runs_the_declared_runtime_and_returns_its_exit_code()
    {
        // dotnet --version exits 0, and that code is passed through unchanged.
        Assert.Equal(0, await ProbeProcessHost.RunAsync(Envelope("dotnet", "--version")));
    }

    [Fact]
    public async Task Probe_host_refuses_a_runtime_outside_node_python_dotnet_and_an_unreadable_argument()
    {
        // "sh" is not an allowed runtime, so the host refuses with 2 instead of running "exit 0".
        Assert.Equal(2, await ProbeProcessHost.RunAsync(Envelope("sh", "-c", "exit 0")));
        // Text that is not base64 cannot be decoded and is refused with the same code, 2.
        Assert.Equal(2, await ProbeProcessHost.RunAsync("not base64!"));
    }
}
