/*
 * Tests the worker-facing CLI commands against loopback HTTP listeners that stand in for the local
 * worker and the cloud sign-in service. FakeHost serves requests on a background loop. It records
 * each request's method, path, body and worker-secret header, then replies with the status and
 * body that the test's answer function picks. Each test creates hosts through Host so that Dispose
 * can close them all, and points the CLI at a worker through the environment built in Attached. It
 * then runs a command with Cli.RunAsync and checks the exit code, the output and the recorded
 * requests.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using PelvoRia.App;
using PelvoRia.Cloud;
using PelvoRia.Worker;
using Xunit;

namespace PelvoRia.Tests.Cli;

/// <summary>
/// A loopback HTTP listener that answers as the worker (and the cloud) would, recording each request.
/// </summary>
internal sealed class FakeHost : IDisposable
{
    private readonly HttpListener listener = new();
    /// <summary>
    /// Receives the HTTP method, the path with its query, and the request body, and returns the
    /// status and text to send back as JSON.
    /// </summary>
    private readonly Func<string, string, string, (int Status, string Body)> answer;

    public FakeHost(Func<string, string, string, (int Status, string Body)> answer)
    {
        this.answer = answer;
        Url = "http://127.0.0.1:" + WorkerProcess.FindFreeLoopbackPort();
        // HttpListener prefixes must end with a slash, so the base URL gets one here while Url
        // stays without it.
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        // The serve loop is started and not awaited, so the constructor returns as soon as the
        // listener accepts connections.
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }
    /// <summary>
    /// The serve loop and the test both use this list, so Saw and the loop lock on it while reading
    /// or adding.
    /// </summary>
    public List<(string Method, string Path, string Body, string? Secret)> Requests { get; } = new();

    public bool Saw(string method, string path, string? bodyPart = null)
    {
        // bodyPart is matched as a substring of the raw body, and null matches any body.
        lock (Requests) return Requests.Any(request => request.Method == method && request.Path == path && (bodyPart is null || request.Body.Contains(bodyPart)));
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, GetContextAsync throws, and returning here ends
            // the background loop.
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            // PathAndQuery keeps the query string, so answer functions can match a path such as
            // one ending in "?mode=dev".
            var path = context.Request.Url!.PathAndQuery;
            // The request is recorded before the answer is chosen, so requests that get a 404
            // still show up in Requests and Saw.
            lock (Requests) Requests.Add((context.Request.HttpMethod, path, body, context.Request.Headers["X-GarneTo-Worker-Secret"]));
            var (status, text) = answer(context.Request.HttpMethod, path, body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(text);
            await context.Response.OutputStream.WriteAsync(bytes);
            // Closing the response sends it. The loop handles one request at a time and only then
            // waits for the next.
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}

/// <summary>
/// xUnit creates a new instance for each test, so the constructor and Dispose run around every
/// single test.
/// </summary>
public sealed class WorkerCommandTests : IDisposable
{
    private const string Secret = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// The body the fake worker returns for the workspace open call in the history, show and run
    /// tests.
    /// </summary>
    private const string Workspace = """{"workspaceId":"ws1","workspaceRoot":"/w","displayName":"w"}""";
    private readonly string workspace = Cli.TempFolder();
    private readonly List<FakeHost> hosts = new();

    /// <summary>
    /// Gives each test its own CLI home, so stored state does not leak between tests.
    /// </summary>
    public WorkerCommandTests() => Cli.UseFreshCliHome();

    private FakeHost Host(Func<string, string, string, (int, string)> answer)
    {
        var host = new FakeHost(answer);
        hosts.Add(host);
        return host;
    }

    /// <summary>
    /// The fake environment carries the worker URL, the secret sent as a header, and a provider API
    /// key, over the test's temp workspace folder.
    /// </summary>
    private FakeSystem Attached(FakeHost worker, string secret = Secret)
        => new(workspace, new() { ["GARNETO_WORKER_URL"] = worker.Url, ["GARNETO_WORKER_SECRET"] = secret, ["DeepSeek__ApiKey"] = "key" });

    [Fact]
    public async Task Doctor_reports_an_attached_worker_healthy_and_a_refused_secret_as_unavailable()
    {
        var worker = Host((_, _, _) => (200, """{"status":"ready"}"""));
        var (code, output, _) = await Cli.RunAsync(Attached(worker), false, null, "doctor");
        Assert.Equal(0, code);
        Assert.Contains("✓ worker is available", output);
        // Every request doctor sent must carry the configured secret in the worker-secret header.
        Assert.All(worker.Requests, request => Assert.Equal(Secret, request.Secret));

        // A 401 with an empty body should make doctor exit with 2 and name the refusal and its
        // status in the report.
        var refusing = Host((_, _, _) => (401, string.Empty));
        var refused = await Cli.RunAsync(Attached(refusing), false, null, "doctor");
        Assert.Equal(2, refused.Code);
        Assert.Contains("✗ worker is unavailable — The local worker refused the request (401", refused.Out);
    }

    [Fact]
    public async Task History_opens_the_workspace_and_lists_its_runs()
    {
        var worker = Host((method, path, _) => path switch
        {
            "/worker/v1/workspaces/open" => (200, Workspace),
            "/worker/v1/runs" => (200, """{"runs":[{"runId":"run-1","taskId":"t1","status":"completed","startedAtUtc":"2026-01-02T03:04:05Z","objective":"Add a README"}]}"""),
            _ => (404, "{}")
        });
        var (code, output, _) = await Cli.RunAsync(Attached(worker), false, null, "history");
        Assert.Equal(0, code);
        // The expected line pins the column spacing and the time format, so any change to the
        // history table layout breaks this assertion.
        Assert.Equal("run-1  completed     2026-01-02 03:04:05Z  Add a README", output.Trim());
        // The workspace path appears JSON-escaped in the request body, so backslashes in a Windows
        // path are doubled before the substring check.
        Assert.True(worker.Saw("POST", "/worker/v1/workspaces/open", workspace.Replace("\\", "\\\\")));
    }

    [Fact]
    public async Task Show_replays_a_stored_run()
    {
        var worker = Host((_, path, _) => path switch
        {
            "/worker/v1/workspaces/open" => (200, Workspace),
            "/worker/v1/runs/run-1/details" => (200, """{"run":{"runId":"run-1","taskId":"t1","status":"completed","startedAtUtc":"2026-01-02T03:04:05Z","completedAtUtc":"2026-01-02T03:05:05Z"},"events":[],"finalMessage":"Added the README."}"""),
            _ => (404, "{}")
        });
        var (code, output, _) = await Cli.RunAsync(Attached(worker), false, null, "show", "run-1");
        Assert.Equal(0, code);
        Assert.Contains("Added the README.", output);
        // The run starts and completes one minute apart, which show is expected to render as "1m
        // 00s".
        Assert.Contains("1m 00s", output);
    }

    [Fact]
    public async Task Rollback_exits_by_whether_the_worker_accepted_it()
    {
        // Only task t1 rolls back. Any other task gets a 409 whose message the CLI must pass
        // through.
        var worker = Host((_, path, _) => path == "/worker/v1/tasks/t1/rollback"
            ? (200, """{"taskId":"t1","status":"rolled_back","accepted":true}""")
            : (409, """{"code":"checkpoint_not_found","message":"No checkpoint is available for this task."}"""));
        Assert.Equal("Rolled back t1.", (await Cli.RunAsync(Attached(worker), false, null, "rollback", "t1")).Out.Trim());

        var (code, _, error) = await Cli.RunAsync(Attached(worker), false, null, "rollback", "t2");
        Assert.Equal(1, code);
        // A rejected rollback exits with 1 and writes the worker's message to the error stream,
        // not to standard output.
        Assert.Contains("No checkpoint is available for this task.", error);
    }

    [Fact]
    public async Task Config_get_approvals_prints_the_workers_approval_settings()
    {
        // The path must include the dev mode query exactly. A request without it gets a 404 and
        // fails the test.
        var worker = Host((_, path, _) => path == "/worker/v1/approval-settings?mode=dev"
            ? (200, """{"settings":{"version":3}}""")
            : (404, "{}"));
        var (code, output, _) = await Cli.RunAsync(Attached(worker), false, null, "config", "get", "approvals");
        Assert.Equal(0, code);
        Assert.Equal("""{"settings":{"version":3}}""", output.Trim());
    }

    [Fact]
    public async Task Run_follows_the_task_settles_an_edit_by_policy_and_reports_the_end()
    {
        var polls = 0;
        // %S is replaced by the task status and %R by extra JSON properties, so one template
        // yields the queued, awaiting and completed task bodies.
        const string Task = """{"taskId":"t1","workspaceId":"ws1","status":"%S","phase":"editing","conversationId":"c1","createdAtUtc":"2026-01-02T03:04:05Z","updatedAtUtc":"2026-01-02T03:04:05Z","correlationId":"x"%R}""";
        var worker = Host((method, path, _) => (method, path) switch
        {
            ("POST", "/worker/v1/workspaces/open") => (200, Workspace),
            ("GET", "/worker/v1/session/status") => (200, """{"available":false,"expiresAtUtc":null,"providerIds":["deepseek"]}"""),
            ("POST", "/worker/v1/tasks") => (200, Task.Replace("%S", "queued").Replace("%R", "")),
            ("GET", "/worker/v1/tasks/t1") => Interlocked.Increment(ref polls) == 1
                ? (200, Task.Replace("%S", "awaiting_approval").Replace("%R", ""","pendingAction":{"actionId":"a1","tool":"write_file","parts":[{"category":"WriteFile","scope":"Workspace"}],"targets":["README.md"]}"""))
                : (200, Task.Replace("%S", "completed").Replace("%R", ""","result":{"userVisibleMessage":"Added the README.","changedFiles":["README.md"]}""")),
            ("POST", "/worker/v1/tasks/t1/actions/a1/decision") => (200, """{"accepted":true}"""),
            ("GET", "/worker/v1/tasks/t1/events") => (200, """{"protocolVersion":1,"sequence":1,"eventId":"e1","taskId":"t1","eventType":"completed","timestampUtc":"2026-01-02T03:04:05Z","correlationId":"x","payload":{"eventName":"task_completed","message":"done"}}""" + "\n"),
            ("GET", _) when path.StartsWith("/worker/v1/conversations/queue") => (200, "[]"),
            _ => (404, "{}")
        });
        // With "--approve edits", the pending workspace write is approved without a prompt.
        // "--json" makes each output line a separate JSON object.
        var (code, output, _) = await Cli.RunAsync(Attached(worker), false, null, "add a README", "--approve", "edits", "--json");

        Assert.Equal(0, code);
        // Every output line must parse as JSON, and the first and last lines must be the run start
        // and run end records.
        var lines = output.Trim().Split('\n').Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        Assert.Equal("run_start", lines[0].GetProperty("type").GetString());
        Assert.Contains(lines, line => line.GetProperty("type").GetString() == "approval_decision" && line.GetProperty("decision").GetString() == "approve");
        var end = lines[^1];
        Assert.Equal("run_end", end.GetProperty("type").GetString());
        Assert.Equal("Added the README.", end.GetProperty("message").GetString());
        Assert.True(worker.Saw("POST", "/worker/v1/tasks/t1/actions/a1/decision", "\"decision\":\"approve\""));
        Assert.True(worker.Saw("POST", "/worker/v1/tasks", "\"interactiveSurfaceExpected\":true"));
        // The task creation body must carry a clientTurnId formatted as a Guid in "N" form, which
        // is 32 hex digits with no hyphens.
        var turnId = JsonDocument.Parse(worker.Requests.Single(request => request.Method == "POST" && request.Path == "/worker/v1/tasks").Body).RootElement.GetProperty("clientTurnId").GetString();
        Assert.True(Guid.TryParseExact(turnId, "N", out _));
    }

    [Fact]
    public async Task Login_signs_in_through_the_device_flow_and_hands_the_token_to_the_worker()
    {
        var polls = 0;
        // The fake cloud answers the first token poll with 202 (still pending) and later polls
        // with tokens, so the device flow has to poll at least twice.
        var cloud = Host((_, path, _) => path switch
        {
            "/api/auth/device/start" => (200, """{"deviceCode":"d1","userCode":"ABCD-1234","verificationUrl":"http://127.0.0.1/verify","expiresAt":"2099-01-01T00:00:00Z","intervalSeconds":0}"""),
            "/api/auth/device/token" when Interlocked.Increment(ref polls) == 1 => (202, "{}"),
            "/api/auth/device/token" => (200, """{"accessToken":"at1","accessTokenExpiresAt":"2099-01-01T00:00:00Z","refreshToken":"rt1","refreshTokenExpiresAt":"2099-01-01T00:00:00Z","user":{"id":"u1","email":"dev@example.test","displayName":"Dev","role":"user","status":"active","emailVerified":true,"credits":0}}"""),
            _ => (404, "{}")
        });
        var worker = Host((_, path, _) => path == "/worker/v1/session/token"
            ? (200, """{"accepted":true,"expiresAtUtc":"2099-01-01T00:00:00Z"}""")
            : (404, "{}"));
        var credentials = new CliCredentialStore(Path.Combine(Cli.TempFolder(), "credentials.json"));
        using var client = new CloudAuthClient(cloud.Url);
        // NoBrowser and NoDelay keep the device flow from opening a browser or sleeping between
        // polls, so the test runs quickly.
        var authenticator = new CliCloudAuthenticator(client, credentials, new NoBrowser(), new NoDelay());

        var (code, output, _) = await Cli.RunAsync(Attached(worker), false, authenticator, "login");

        Assert.Equal(0, code);
        Assert.Contains("enter code ABCD-1234", output);
        Assert.Contains("Signed in as dev@example.test.", output);
        // Signing in stores the refresh token in the credential file given to the authenticator.
        Assert.Equal("rt1", (await credentials.GetAsync(CancellationToken.None))!.RefreshToken);
        // The access token is handed to the worker through its session token endpoint.
        Assert.True(worker.Saw("POST", "/worker/v1/session/token", "at1"));
    }

    private sealed class NoBrowser : IDeviceBrowser
    {
        public Task OpenAsync(string url, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private sealed class NoDelay : IAsyncDelay
    {
        public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public void Dispose()
    {
        // Closes every listener created by Host, which also ends each host's serve loop.
        foreach (var host in hosts) host.Dispose();
    }
}
