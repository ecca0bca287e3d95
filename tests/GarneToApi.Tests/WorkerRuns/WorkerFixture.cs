/*
 * Starts the built worker as a child dotnet process, bound to a free loopback port with its own
 * data folder and launch secret. Its cloud gateway points at a LoopbackServer whose Answer routes
 * each request by path; model-generation bodies are matched by keyword in Reply. InitializeAsync
 * waits for health, writes calc.py, posts a session token and opens the workspace, setting the
 * BaseUrl and WorkspaceId that Send and Approve rely on. Send adds the secret header to each call
 * and turns connection failures into status 0, so Until can poll through startup. DisposeAsync
 * kills the process tree and deletes both temp folders.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using GarneTo.Contracts.Cloud;
using GarneToApi.Tests.Infrastructure;
using Xunit;

namespace GarneToApi.Tests.WorkerRuns;

/// <summary>
/// The built worker, started as a user starts it (its dll, a launch secret, a loopback port and a data
/// folder of its own), with one workspace open and a loopback host answering as its cloud and model.
/// </summary>
public sealed class WorkerFixture : IAsyncLifetime
{
    /// <summary>
    /// The same value goes to the worker as WorkerLaunch__Secret and out with every Send as the
    /// X-GarneTo-Worker-Secret header.
    /// </summary>
    public const string Secret = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// Written to calc.py in the workspace; its "return a + b" line is the search text that the
    /// canned "make add subtract" edit replaces with "return a - b".
    /// </summary>
    public const string Calc = "\"\"\"Small calculator helpers.\"\"\"\n\ndef add(a, b):\n    return a + b\n\n\ndef mul(a, b):\n    return a * b\n\n\ndef div(a, b):\n    return a / b\n\n\ndef neg(a):\n    return -a\n\n\ndef maxv(a, b):\n    return a if a > b else b\n";

    /// <summary>
    /// Each request through Send may take up to 60 seconds before the client gives up.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private Process? _worker;

    /// <summary>
    /// Cloud is built here, before InitializeAsync runs, so its BaseUrl is ready to pass to the
    /// worker as CloudGateway__BaseUrl.
    /// </summary>
    public WorkerFixture() => Cloud = new LoopbackServer(Answer);

    internal LoopbackServer Cloud { get; }
    /// <summary>
    /// Each fixture instance gets new temp folders; Data serves as the worker's working directory
    /// and as GARNETO_DATA_ROOT.
    /// </summary>
    public string Data { get; } = Directory.CreateTempSubdirectory("garneto-routes-data-").FullName;
    public string Workspace { get; } = Directory.CreateTempSubdirectory("garneto-routes-ws-").FullName;
    /// <summary>
    /// Stays empty until InitializeAsync has picked a port.
    /// </summary>
    public string BaseUrl { get; private set; } = "";
    public string WorkspaceId { get; private set; } = "";

    /// <summary>The model's reply to a request body, by a word it carries; none is a refusal.</summary>
    private static string? Reply(string body) =>
        body.Contains("allowedIntents") && body.Contains("What is this project about") ? """{"intent":"RepoAnalysis","investigationIntent":"repositoryDiscovery","confidence":0.95,"disposition":"orchestrate"}"""
        : body.Contains("allowedIntents") ? """{"intent":"RepoModify","confidence":0.95,"disposition":"orchestrate"}"""
        : body.Contains("Tally counts words") ? """{"action":"final","kind":"direct_answer","content":"Tally counts the words in a file."}"""
        : body.Contains("What is this project about") ? """{"action":"tool_call","tool":"read_file","arguments":{"path":"README.md"}}"""
        : body.Contains("Repository investigation snapshot") && body.Contains("lib/hello.py") ? """{"action":"final","kind":"patch_proposal","content":"Create lib/hello.py printing hello."}"""
        : body.Contains("Repository investigation snapshot") ? """{"action":"final","kind":"direct_answer","content":"add in calc.py returns a + b."}"""
        : body.Contains("PromptType: PlannerPrompt") ? """{"steps":[{"plan":"Make add subtract","targetPath":"calc.py","action":"modify","prompt":{"instruction":"In calc.py make add subtract"}}]}"""
        : body.Contains("new file hello.py that prints hello") ? """{"edits":[{"targetPath":"hello.py","search":"","replace":"print('hello')\n"}]}"""
        : body.Contains("lib/greet.py") ? """{"edits":[{"targetPath":"lib/greet.py","search":"","replace":"def greet(name):\n    return name\n"}]}"""
        : body.Contains("lib/hello.py") ? """{"edits":[{"targetPath":"lib/hello.py","search":"","replace":"print(\"hello\")\n"}]}"""
        : body.Contains("make add subtract") ? """{"edits":[{"targetPath":"calc.py","search":"return a + b","replace":"return a - b"}]}"""
        : body.Contains("make it subtract") ? """{"operation":"insert_at_cursor","content":"# subtract"}"""
        : body.Contains("def sub(a, b)") ? "return a - b"
        : null;

    /// <summary>
    /// Generate requests get Reply's text inside a ModelGenerateResponse serialized with web
    /// options, or a 422 "refused" when Reply returns null. Reply tests its conditions top to
    /// bottom and the first match wins. A body with both "allowedIntents" and "What is this project
    /// about" therefore gets the RepoAnalysis intent, not RepoModify or the read_file tool call.
    /// Deployment paths match by prefix, and any other path gets 404.
    /// </summary>
    private static (int, string, string) Answer(LoopbackServer.Seen seen) => seen.PathAndQuery switch
    {
        "/api/model-gateway/v1/generate" => Reply(seen.Body) is { } reply
            ? LoopbackServer.Json(JsonSerializer.Serialize(new ModelGenerateResponse(reply, "run", "call", "fast_chat", "loopback", "loopback", new ModelUsage(20, 0, 5), 0, "c"), JsonSerializerOptions.Web))
            : LoopbackServer.Json("""{"error":{"code":"refused"}}""", 422),
        "/v1/chat/completions" => LoopbackServer.Json("""{"choices":[{"message":{"role":"assistant","content":"OK"},"finish_reason":"stop"}]}"""),
        "/v1/models" => LoopbackServer.Json("""{"data":[{"id":"deepseek-chat"}]}"""),
        var path when path.StartsWith("/api/deployments") => LoopbackServer.Json("""{"slug":"site","status":"Published"}"""),
        _ => LoopbackServer.Json("{}", 404)
    };

    public async Task InitializeAsync()
    {
        // Listening on port 0 lets the OS choose a free port; the number is read, then the
        // listener stops so the worker can bind that port through ASPNETCORE_URLS.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        // Runs GarneTo.Api.dll from the test output folder, configured only through environment
        // variables; in ASP.NET Core a double underscore stands for a nested configuration key.
        // Profile 0 names deepseek-chat, which the loopback /v1/models answer lists.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "GarneTo.Api.dll"))
        {
            WorkingDirectory = Data, RedirectStandardOutput = true, RedirectStandardError = true,
            Environment =
            {
                ["WorkerLaunch__Secret"] = Secret, ["ASPNETCORE_URLS"] = BaseUrl, ["GARNETO_DATA_ROOT"] = Data,
                ["ASPNETCORE_ENVIRONMENT"] = "Development", ["Sdlc__AllowWithoutCloud"] = "true",
                ["CloudGateway__Enabled"] = "true", ["CloudGateway__BaseUrl"] = Cloud.BaseUrl, ["WorkerAccess__RequireAccount"] = "false",
                ["FailureReplay__Enabled"] = "true", ["PilotMode__Enabled"] = "true",
                ["ModelProviders__Profiles__0__Provider"] = "deepseek", ["ModelProviders__Profiles__0__ModelId"] = "deepseek-chat",
                ["ModelProviders__Profiles__0__ManagedEligible"] = "false", ["ModelProviders__Profiles__0__Capabilities__0"] = "TextGeneration"
            }
        };
        _worker = Process.Start(start)!;
        // Output and error are redirected, so they are drained by empty handlers once async
        // reading begins; an unread pipe can fill and stall the child.
        _worker.OutputDataReceived += (_, _) => { };
        _worker.ErrorDataReceived += (_, _) => { };
        _worker.BeginOutputReadLine();
        _worker.BeginErrorReadLine();
        // Until the port is listening, Send returns status 0, so polling carries on for up to 60
        // seconds.
        await Until(async () => (await Send(HttpMethod.Get, "worker/v1/health")).Status == 200, 60);

        // calc.py is written only after the worker is healthy and before the workspace is opened.
        File.WriteAllText(Path.Combine(Workspace, "calc.py"), Calc);
        // The token posted here expires one hour after setup.
        await Send(HttpMethod.Post, "worker/v1/session/token", new { accessToken = "routes-token", expiresAtUtc = DateTimeOffset.UtcNow.AddHours(1) });
        // Approve sends this id with every task it posts.
        WorkspaceId = (await Send(HttpMethod.Post, "worker/v1/workspaces/open", new { workspaceRoot = Workspace })).Body.GetProperty("workspaceId").GetString()!;
    }

    /// <summary>
    /// Returns the status code and body. An empty body becomes a default JsonElement, and text that
    /// is not JSON becomes a JSON string element. Clone gives an element that stands apart from the
    /// parsed document.
    /// </summary>
    public async Task<(int Status, JsonElement Body)> Send(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, BaseUrl + "/" + path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Add("X-GarneTo-Worker-Secret", Secret);
        try
        {
            using var response = await _http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            JsonElement parsed;
            try { parsed = text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone(); }
            catch (JsonException) { parsed = JsonSerializer.SerializeToElement(text); }
            return ((int)response.StatusCode, parsed);
        }
        catch (HttpRequestException)
        {
            // A connection that cannot be made yields status 0 with an undefined body, which
            // callers treat as not yet ready.
            return (0, default);
        }
    }

    /// <summary>Posts a task, waits for it to ask for approval, and approves it; returns the task id.</summary>
    public async Task<string> Approve(string prompt, string conversationId)
    {
        // Tasks are posted in "dev" mode under the given conversation.
        var task = (await Send(HttpMethod.Post, "worker/v1/tasks", new { workspaceId = WorkspaceId, prompt, mode = "dev", conversationId })).Body.GetProperty("taskId").GetString()!;
        JsonElement state = default;
        // state keeps the last body fetched, so polling stops on any of the four statuses. The
        // assertion then reports a task that ended as failed, completed or clarification_required.
        await Until(async () => (state = (await Send(HttpMethod.Get, $"worker/v1/tasks/{task}")).Body).GetProperty("status").GetString() is "awaiting_approval" or "failed" or "completed" or "clarification_required");
        Assert.Equal("awaiting_approval", state.GetProperty("status").GetString());
        // The approval id comes from the task's result; the task id doubles as the idempotency
        // key.
        await Send(HttpMethod.Post, $"worker/v1/tasks/{task}/approve", new { approvalId = state.GetProperty("result").GetProperty("approvalId").GetString(), idempotencyKey = task });
        return task;
    }

    /// <summary>Polls until the condition holds; fails after the given seconds.</summary>
    public static async Task Until(Func<Task<bool>> condition, int seconds = 30)
    {
        // The condition is checked before the deadline, so a condition that already holds returns
        // at once. Otherwise it is retried every 200 ms until the deadline passes and the
        // assertion throws.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The worker did not get there in time.");
            await Task.Delay(200);
        }
    }

    public Task DisposeAsync()
    {
        // The worker and its descendant processes are killed, with up to 10 seconds to exit before
        // the folders are removed.
        _worker?.Kill(entireProcessTree: true);
        _worker?.WaitForExit(10_000);
        Cloud.Dispose();
        foreach (var folder in new[] { Data, Workspace })
        {
            // An IOException is swallowed so that a folder still in use does not fail teardown.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
        return Task.CompletedTask;
    }
}
