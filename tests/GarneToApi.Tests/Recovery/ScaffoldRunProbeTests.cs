/*
 * Checks the run probes against a temporary workspace. LocalRunProbe starts a small Node server
 * from server/package.json and calls the contract endpoints, reporting the ones that do not
 * answer. Both probes report NotApplicable when no stack they recognize is present, and
 * ToolUnavailable, naming the missing tool, when the stack is present but the fake availability
 * check reports no tools.
 */
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Recovery.Templates;
using Xunit;

namespace GarneToApi.Tests.Recovery;

public sealed class ScaffoldRunProbeTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("run-probe-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Reports every tool as missing.
    /// </summary>
    private sealed class NoTools : IScaffoldToolAvailability
    {
        public bool IsAvailable(string tool) => false;
    }

    private void Write(string path, string content)
    {
        var full = Path.Combine(_root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
    }

    [Fact]
    public async Task The_local_probe_starts_the_api_and_fails_the_routes_it_does_not_serve()
    {
        Write("server/package.json", "{ \"name\": \"api\", \"scripts\": { \"start\": \"node server.js\" } }");
        // The server reads its port from the PORT environment variable and answers only
        // /api/notes; every other path gets 404.
        Write("server/server.js", """
            const http = require('http');
            http.createServer((req, res) => {
              if (req.url === '/api/notes') { res.writeHead(200, { 'Content-Type': 'application/json' }); res.end('[]'); return; }
              res.writeHead(404); res.end('not found');
            }).listen(Number(process.env.PORT), '127.0.0.1');
            """);
        Write("web/package.json", "{ \"scripts\": { \"start\": \"vite\" } }");

        // Of the three endpoints, /api/notes answers 200 and /api/tags answers 404, making it the
        // only failure; /api/notes/{id} produces no failure.
        var report = await new LocalRunProbe().ProbeAsync(_root, contractEndpoints:
        [
            new ScaffoldApiEndpoint("GET", "/api/notes", "list notes"),
            new ScaffoldApiEndpoint("GET", "/api/tags", "list tags"),
            new ScaffoldApiEndpoint("GET", "/api/notes/{id}", "one note"),
        ]);

        Assert.Equal(ScaffoldRunStatus.Ran, report.Status);
        var failure = Assert.Single(report.Failures);
        Assert.StartsWith("GET /api/tags answered 404", failure.What);
        // Only the scheme and the loopback host are fixed; the port can vary between runs.
        Assert.StartsWith("http://127.0.0.1:", report.Address);
    }

    [Fact]
    public async Task A_probe_without_its_stack_or_its_tool_steps_aside()
    {
        // With an empty root neither probe finds its stack, so the missing tools make no
        // difference.
        Assert.Equal(ScaffoldRunStatus.NotApplicable, (await new DockerComposeRunProbe(tools: new NoTools()).ProbeAsync(_root)).Status);
        Assert.Equal(ScaffoldRunStatus.NotApplicable, (await new LocalRunProbe(new NoTools()).ProbeAsync(_root)).Status);

        // A compose file gives the Docker probe its stack and a web .csproj gives the local probe
        // a .NET one, so each probe then names the tool it lacks.
        Write("compose.yaml", "services: {}");
        Write("Api/Api.csproj", "<Project Sdk=\"Microsoft.NET.Sdk.Web\" />");
        var compose = await new DockerComposeRunProbe(tools: new NoTools()).ProbeAsync(_root);
        var local = await new LocalRunProbe(new NoTools()).ProbeAsync(_root);

        Assert.Equal((ScaffoldRunStatus.ToolUnavailable, "Docker"), (compose.Status, compose.MissingTool));
        Assert.Equal((ScaffoldRunStatus.ToolUnavailable, ".NET SDK"), (local.Status, local.MissingTool));
    }
}
