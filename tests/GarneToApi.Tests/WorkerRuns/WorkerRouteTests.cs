/*
 * Drives the worker over HTTP through a shared fixture that owns a workspace with calc.py, a data
 * folder, and a cloud endpoint that records the requests it gets. Each test covers one route
 * group: tasks, the agent API, conversations, providers, editing, project memory, the queue,
 * approvals, deployments, evaluation, replay and pilot feedback, the index, file saving, and SDLC
 * projects. The background command test calls its controller directly. Tests that change calc.py
 * roll it back or assert it is unchanged, because one fixture and its workspace serve the whole
 * class. Long work is awaited by polling with WorkerFixture.Until.
 */
using System.Text.Json;
using GarneTo.Api.Controllers.Worker;
using GarneTo.Api.Core.Agent.Tools.Shell;
using Microsoft.AspNetCore.Mvc;
using Xunit;

namespace GarneToApi.Tests.WorkerRuns;

/// <summary>Each route group of the worker, called over HTTP the way its clients call it.</summary>
public sealed class WorkerRouteTests(WorkerFixture worker) : IClassFixture<WorkerFixture>
{
    /// <summary>
    /// Short aliases for the HTTP methods the route calls use.
    /// </summary>
    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put, Delete = HttpMethod.Delete;
    /// <summary>
    /// Reads calc.py from disk on each access, so assertions see the file as it is after each call.
    /// </summary>
    private string Calc => File.ReadAllText(Path.Combine(worker.Workspace, "calc.py"));
    /// <summary>
    /// The workspace path, escaped for use in query strings.
    /// </summary>
    private string Root => Uri.EscapeDataString(worker.Workspace);

    /// <summary>
    /// Polls the route until its status equals the given value and returns the last body read,
    /// which holds the state at that moment.
    /// </summary>
    private async Task<JsonElement> Settled(string path, string status)
    {
        JsonElement body = default;
        await WorkerFixture.Until(async () => (body = (await worker.Send(Get, path)).Body).GetProperty("status").GetString() == status);
        return body;
    }

    [Fact]
    public async Task A_task_waits_for_approval_then_its_run_is_listed_with_its_checkpoint_and_rolls_back()
    {
        // Creates a dev-mode task in the fixture workspace; the conversation id given here is
        // checked later on the run record.
        var task = (await worker.Send(Post, "worker/v1/tasks", new { workspaceId = worker.WorkspaceId, prompt = "In calc.py make add subtract", mode = "dev", conversationId = "routes-task" })).Body.GetProperty("taskId").GetString()!;
        var waiting = await Settled($"worker/v1/tasks/{task}", "awaiting_approval");
        var approvalId = waiting.GetProperty("result").GetProperty("approvalId").GetString();

        Assert.Equal(200, (await worker.Send(Get, $"worker/v1/tasks/{task}/report-snapshot")).Status);
        // An approval with a different id gets 409 while the task still waits, so the right
        // approval below can still go through.
        Assert.Equal(409, (await worker.Send(Post, $"worker/v1/tasks/{task}/approve", new { approvalId = "other", idempotencyKey = "a0" })).Status);
        Assert.Equal(200, (await worker.Send(Post, $"worker/v1/tasks/{task}/approve", new { approvalId, idempotencyKey = "a1" })).Status);
        // After the approval the change is on disk.
        Assert.Contains("return a - b", Calc);
        // Rollback restores the fixture's original calc.py text.
        Assert.Equal(200, (await worker.Send(Post, $"worker/v1/tasks/{task}/rollback", new { reason = "undo", idempotencyKey = "r1" })).Status);
        Assert.Equal(WorkerFixture.Calc, Calc);

        var run = (await worker.Send(Get, $"worker/v1/runs/{task}")).Body;
        // The run keeps one checkpoint and the conversation id given at creation.
        Assert.Equal((1, "routes-task"), (run.GetProperty("checkpointCount").GetInt32(), run.GetProperty("conversationId").GetString()));
        Assert.Equal("Approved changes were applied to calc.py.", (await worker.Send(Get, $"worker/v1/runs/{task}/details")).Body.GetProperty("finalMessage").GetString());
        // Cancelling a task that has already finished returns 404.
        Assert.Equal(404, (await worker.Send(Post, $"worker/v1/tasks/{task}/cancel", new { reason = "late", idempotencyKey = "c1" })).Status);
    }

    [Fact]
    public async Task The_agent_api_runs_a_task_to_its_approval_and_reports_its_checkpoint_and_history()
    {
        // The agent API takes a session id and a nested agent request whose context points at the
        // workspace.
        var task = (await worker.Send(Post, "api/agent/tasks", new { sessionId = "routes-agent", agentRequest = new { input = "In calc.py make add subtract", context = new { workspaceRoot = worker.Workspace } } })).Body.GetProperty("taskId").GetString()!;
        var waiting = await Settled($"api/agent/tasks/{task}", "approvalRequired");
        await worker.Send(Post, $"api/agent/tasks/{task}/approve", new { approvalId = waiting.GetProperty("response").GetProperty("approvalId").GetString() });
        // Rollback reports one restored file and brings back the original text.
        Assert.Equal(1, (await worker.Send(Post, $"api/agent/tasks/{task}/rollback", new { })).Body.GetProperty("restoredFiles").GetInt32());
        Assert.Equal(WorkerFixture.Calc, Calc);

        // The first checkpoint entry lists calc.py as its only changed file.
        Assert.Equal(["calc.py"], (await worker.Send(Get, $"api/agent/checkpoint-history?taskId={task}")).Body[0].GetProperty("changedFiles").EnumerateArray().Select(file => file.GetString()));
        Assert.Contains((await worker.Send(Get, "api/agent/run-history")).Body.EnumerateArray(), run => run.GetProperty("taskId").GetString() == task && run.GetProperty("objective").GetString() == "In calc.py make add subtract");
        Assert.Equal("approved", (await worker.Send(Get, $"api/agent/approvals/{task}")).Body[0].GetProperty("decision").GetString());
    }

    [Fact]
    public async Task The_agent_api_applies_nothing_for_an_approval_of_a_task_it_does_not_know()
    {
        var root = Directory.CreateTempSubdirectory("garneto-routes-approve-").FullName;
        File.WriteAllText(Path.Combine(root, "notes.txt"), "hello\n");
        // The hash is the uppercase hex SHA-256 of the file's current bytes, so the patch matches
        // the file on disk.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("hello\n"u8));
        var patch = new { workspaceRoot = root, targetPath = "notes.txt", originalHash = hash, proposedContent = "changed\n" };

        // An approval for an unknown task returns 404 and writes nothing, even with a matching
        // patch attached.
        Assert.Equal(404, (await worker.Send(Post, "api/agent/tasks/no-such-task/approve", new { approvalId = "a1", pendingApprovalPatches = new[] { patch } })).Status);
        Assert.Equal("hello\n", File.ReadAllText(Path.Combine(root, "notes.txt")));
    }

    [Fact]
    public async Task A_conversation_is_saved_listed_read_moved_and_deleted()
    {
        var other = Directory.CreateTempSubdirectory("garneto-routes-other-").FullName;
        // Saves one user message; the listing below expects the title to be taken from it.
        await worker.Send(Post, "worker/v1/conversations/messages", new { sessionId = "routes-chat", workspaceRoot = worker.Workspace, messages = new[] { new { role = "user", content = "hello there" } } });

        Assert.Contains((await worker.Send(Get, "worker/v1/conversations")).Body.EnumerateArray(), chat => chat.GetProperty("sessionId").GetString() == "routes-chat" && chat.GetProperty("title").GetString() == "hello there");
        Assert.Equal("hello there", (await worker.Send(Get, $"worker/v1/conversations/log?sessionId=routes-chat&workspaceRoot={Root}")).Body[0].GetProperty("content").GetString());
        Assert.Equal(200, (await worker.Send(Get, $"worker/v1/conversations/context-status?sessionId=routes-chat&workspaceRoot={Root}")).Status);
        // Moving the conversation to another workspace returns 204, and its messages follow: one
        // message is found under the new root.
        Assert.Equal(204, (await worker.Send(Post, "worker/v1/conversations/move", new { sessionId = "routes-chat", fromWorkspaceRoot = worker.Workspace, toWorkspaceRoot = other })).Status);
        Assert.Equal(1, (await worker.Send(Get, $"worker/v1/conversations/messages?sessionId=routes-chat&workspaceRoot={Uri.EscapeDataString(other)}")).Body.GetArrayLength());
        Assert.Equal(204, (await worker.Send(Delete, $"worker/v1/conversations?sessionId=routes-chat&workspaceRoot={Uri.EscapeDataString(other)}")).Status);
        // A second delete finds nothing and returns 404.
        Assert.Equal(404, (await worker.Send(Delete, $"worker/v1/conversations?sessionId=routes-chat&workspaceRoot={Uri.EscapeDataString(other)}")).Status);
    }

    [Fact]
    public async Task Providers_list_the_catalog_models_and_test_a_key_against_the_provider()
    {
        // The first model listed in the catalog for this provider id.
        Assert.Equal("deepseek-chat", (await worker.Send(Get, "worker/v1/providers/models?providerId=deepseek")).Body[0].GetProperty("modelId").GetString());
        // The key is tested against the recording cloud endpoint through its /v1 base URL and
        // reports connected.
        var test = (await worker.Send(Post, "worker/v1/providers/test", new { providerId = "deepseek", apiKey = "sk-test", baseUrl = worker.Cloud.BaseUrl + "/v1", model = "deepseek-chat" })).Body;
        Assert.Equal("connected", test.GetProperty("status").GetString());
        Assert.Equal(200, (await worker.Send(Get, "worker/v1/provider-health")).Status);
    }

    [Fact]
    public async Task Cursor_and_inline_edits_answer_from_the_model_without_a_provider_selection()
    {
        // Neither editing request names a provider, yet both answer.
        var cursor = await worker.Send(Post, "worker/v1/editing/cursor", new { fileContent = "def add(a, b):\n    return a + b\n", cursorPosition = new { line = 2, column = 5 }, instruction = "make it subtract", language = "python" });
        var inline = await worker.Send(Post, "worker/v1/editing/inline", new { fileContent = "def sub(a, b):\n    ", cursorPosition = new { line = 2, column = 5 }, language = "python" });

        Assert.Equal("# subtract", cursor.Body.GetProperty("content").GetString());
        Assert.Equal((200, "return a - b"), (inline.Status, inline.Body.GetProperty("suggestion").GetString()));
    }

    [Fact]
    public async Task A_project_memory_is_saved_listed_and_deleted()
    {
        // Saves a memory named test-style for the workspace.
        await worker.Send(Put, "worker/v1/project-memory", new { workspaceRoot = worker.Workspace, name = "test-style", description = "How tests are written", type = "project", body = "Use pytest." });
        Assert.Equal("Use pytest.", (await worker.Send(Get, $"worker/v1/project-memory?workspaceRoot={Root}")).Body[0].GetProperty("body").GetString());
        // Deleting returns the memories that remain, which is now none.
        Assert.Equal(0, (await worker.Send(Delete, $"worker/v1/project-memory/test-style?workspaceRoot={Root}")).Body.GetArrayLength());
        // A name that is not kebab-case is refused with 400.
        Assert.Equal(400, (await worker.Send(Put, "worker/v1/project-memory", new { workspaceRoot = worker.Workspace, name = "Not Kebab", description = "d", type = "project", body = "b" })).Status);
    }

    [Fact]
    public async Task A_background_command_is_listed_its_output_read_and_it_is_stopped()
    {
        // Uses a process manager built here and calls the controller over it directly. The command
        // prints ready and sleeps for 30 seconds, in PowerShell syntax on Windows.
        await using var processes = new BackgroundProcessManager();
        var handle = processes.Start("task-1", OperatingSystem.IsWindows() ? "echo ready; Start-Sleep 30" : "echo ready && sleep 30", worker.Workspace).Process!.Handle;
        var commands = new WorkerBackgroundCommandsController(processes);
        // Waits until the output tail contains ready, so the reads below do not race the start of
        // the process.
        await WorkerFixture.Until(() => Task.FromResult(processes.FindAnywhere(handle)!.ReadTail(500).Contains("ready")));

        // The running list holds just this handle.
        Assert.Equal(handle, ((WorkerBackgroundCommandListResponse)((OkObjectResult)commands.List().Result!).Value!).Running.Single().Handle);
        Assert.Contains("ready", ((WorkerBackgroundCommandOutput)((OkObjectResult)commands.Output(handle).Result!).Value!).Output);
        // Stop answers with output that shows the process no longer running.
        Assert.False(((WorkerBackgroundCommandOutput)((OkObjectResult)commands.Stop(handle).Result!).Value!).IsRunning);
        // An unknown handle gives NotFound.
        Assert.IsType<NotFoundObjectResult>(commands.Output("missing").Result);
    }

    [Fact]
    public async Task The_task_queue_adds_moves_starts_and_finishes_a_conversations_work()
    {
        // The session and workspace that scope every queue call.
        var scope = new { sessionId = "routes-queue", workspaceRoot = worker.Workspace };
        await worker.Send(Post, "worker/v1/conversations/queue", new { scope.sessionId, scope.workspaceRoot, text = "first", placement = "end" });
        var second = (await worker.Send(Post, "worker/v1/conversations/queue", new { scope.sessionId, scope.workspaceRoot, text = "second", placement = "end" })).Body.GetProperty("id").GetString();

        // Moving second to first returns the queue, now led by second.
        Assert.Equal("second", (await worker.Send(Post, $"worker/v1/conversations/queue/{second}/move", new { scope.sessionId, scope.workspaceRoot, placement = "first" })).Body[0].GetProperty("text").GetString());
        // The next item handed out is the one now first.
        Assert.Equal(second, (await worker.Send(Post, "worker/v1/conversations/queue/next", scope)).Body.GetProperty("id").GetString());
        // A finish with state running is refused with 400; done is accepted and shows in the
        // returned list.
        Assert.Equal(400, (await worker.Send(Post, $"worker/v1/conversations/queue/{second}/finish", new { scope.sessionId, scope.workspaceRoot, state = "running" })).Status);
        Assert.Equal("done", (await worker.Send(Post, $"worker/v1/conversations/queue/{second}/finish", new { scope.sessionId, scope.workspaceRoot, state = "done" })).Body[0].GetProperty("state").GetString());
        // A receipt for the finished item returns 404.
        Assert.Equal(404, (await worker.Send(Post, $"worker/v1/conversations/queue/{second}/receipt", new { scope.sessionId, scope.workspaceRoot, consumer = "cli" })).Status);
        // Reading the queue without a scope returns 400.
        Assert.Equal(400, (await worker.Send(Get, "worker/v1/conversations/queue")).Status);
    }

    [Fact]
    public async Task An_external_action_waits_for_its_decision_once_and_approval_settings_keep_their_version()
    {
        // Submits a write action for a conversation. The route answers 202 with an action id while
        // the decision is pending.
        var action = await worker.Send(Post, "worker/v1/approval/actions", new { conversationId = "routes-approval", experienceMode = "dev", tool = "write_file", arguments = new { path = "notes.txt", content = "hi" }, payload = "+hi" });
        var id = Uri.EscapeDataString(action.Body.GetProperty("actionId").GetString()!);

        Assert.Equal(202, action.Status);
        Assert.True((await worker.Send(Post, $"worker/v1/approval/actions/{id}/decision", new { decision = "approve" })).Body.GetProperty("approved").GetBoolean());
        // A second decision for the same action returns 409.
        Assert.Equal(409, (await worker.Send(Post, $"worker/v1/approval/actions/{id}/decision", new { decision = "approve" })).Status);
        var settings = (await worker.Send(Get, "worker/v1/approval-settings")).Body.GetProperty("settings");
        var version = settings.GetProperty("version").GetInt32();
        // Putting the settings back with the version just read succeeds. Putting them again with
        // that same version is refused with 409.
        Assert.Equal(200, (await worker.Send(Put, "worker/v1/approval-settings", new { expectedVersion = version, settings })).Status);
        Assert.Equal(409, (await worker.Send(Put, "worker/v1/approval-settings", new { expectedVersion = version, settings })).Status);
    }

    [Fact]
    public async Task A_built_site_is_bundled_and_published_through_the_cloud_with_the_session_token()
    {
        // A site folder with dist/index.html, which the bundle route reports as ready.
        var site = Directory.CreateTempSubdirectory("garneto-routes-site-").FullName;
        Directory.CreateDirectory(Path.Combine(site, "dist"));
        File.WriteAllText(Path.Combine(site, "dist", "index.html"), "<h1>Hello</h1>");
        var bundle = (await worker.Send(Post, "worker/v1/deployments/bundle", new { workspaceRoot = site })).Body;
        Assert.True(bundle.GetProperty("ready").GetBoolean());

        // Publishing and unpublishing go through the cloud endpoint, whose recorded requests are
        // checked below.
        Assert.Equal(200, (await worker.Send(Post, "worker/v1/deployments/publish", new { bundleId = bundle.GetProperty("bundleId").GetString(), appName = "My Site", slug = "site" })).Status);
        Assert.Equal(200, (await worker.Send(Post, "worker/v1/deployments/site/unpublish")).Status);
        // Exactly one recorded request carries the app name in its query, and it must be a POST
        // with the session's bearer token.
        var published = worker.Cloud.Requests.Single(seen => seen.PathAndQuery.StartsWith("/api/deployments?appName=My%20Site"));
        Assert.Equal(("POST", "Bearer routes-token"), (published.Method, published.Headers["Authorization"]));
        Assert.Contains(worker.Cloud.Requests, seen => seen.PathAndQuery == "/api/deployments/site/unpublish");
    }

    [Fact]
    public async Task A_corpus_is_read_and_run_with_its_outcome_assertions()
    {
        var corpus = Path.Combine(worker.Data, "corpus.json");
        // A one-scenario corpus that expects build and tests to pass after an edit to calc.py.
        File.WriteAllText(corpus, """{"scenarios":[{"id":"sub","category":"SingleFileEdit","prompt":"In calc.py make add subtract","scope":["calc.py"],"targetPath":"calc.py","expectedOutcome":{"buildPassed":true,"testsPassed":true}}]}""");

        Assert.Equal("sub", (await worker.Send(Get, $"api/agent/evaluations/corpus?path={Uri.EscapeDataString(corpus)}")).Body.GetProperty("scenarios")[0].GetProperty("id").GetString());
        var run = (await worker.Send(Post, "api/agent/evaluations/corpus/run", new { corpusPath = corpus, workspaceRoot = worker.Workspace })).Body.GetProperty("results")[0];
        // The run must report a passed-tests assertion and no null-reference error.
        Assert.Contains(run.GetProperty("assertions").EnumerateArray(), assertion => assertion.GetProperty("message").GetString()!.StartsWith("Tests passed"));
        Assert.DoesNotContain(run.GetProperty("errors").EnumerateArray(), error => error.GetString()!.Contains("Object reference"));
        // An evaluation run with no scenarios is refused with 400.
        Assert.Equal(400, (await worker.Send(Post, "api/agent/evaluations/run", new { scenarios = Array.Empty<object>() })).Status);
    }

    [Fact]
    public async Task A_failed_run_leaves_a_replay_bundle_and_a_run_is_recorded_for_pilot_feedback()
    {
        // The expected replay bundle has a session id that starts with routes-replay@, and its
        // prompt matches this input.
        await worker.Send(Post, "api/agent", new { input = "In calc.py make mul divide", sessionId = "routes-replay", context = new { workspaceRoot = worker.Workspace } });
        var bundle = (await worker.Send(Get, "api/agent/replay/bundles")).Body.EnumerateArray().Single(item => item.GetProperty("sessionId").GetString()!.StartsWith("routes-replay@"));
        var id = bundle.GetProperty("bundleId").GetString();
        Assert.Equal("In calc.py make mul divide", (await worker.Send(Get, $"api/agent/replay/bundles/{id}")).Body.GetProperty("prompt").GetString());
        // Exporting that one bundle reports a count of one.
        Assert.Equal(1, (await worker.Send(Post, "api/agent/replay/export", new { bundleIds = new[] { id } })).Body.GetProperty("bundleCount").GetInt32());

        await worker.Send(Post, "api/agent", new { input = "In calc.py make add subtract", sessionId = "routes-pilot", context = new { workspaceRoot = worker.Workspace } });
        // The stored session id is read back from session state and used for the pilot routes.
        var session = (await worker.Send(Get, $"api/agent/session-state?sessionId=routes-pilot&workspaceRoot={Root}")).Body.GetProperty("sessionId").GetString();
        var run = (await worker.Send(Get, $"api/agent/pilot/sessions/{Uri.EscapeDataString(session!)}")).Body.GetProperty("runs")[0].GetProperty("runId").GetString();
        // Thumbs-down feedback on the first run; the export then counts one feedback item.
        Assert.Equal(200, (await worker.Send(Post, "api/agent/pilot/feedback", new { sessionId = session, runId = run, rating = "ThumbsDown", note = "wrong" })).Status);
        Assert.Equal(1, (await worker.Send(Post, "api/agent/pilot/export", new { sessionIds = new[] { session } })).Body.GetProperty("feedbackCount").GetInt32());
        // Neither run may leave calc.py changed.
        Assert.Equal(WorkerFixture.Calc, Calc);
    }

    [Fact]
    public async Task The_repository_index_covers_the_workspace_of_the_last_run_and_discovers_a_file_by_name()
    {
        // A run pointed at the workspace makes the index cover it.
        await worker.Send(Post, "api/agent", new { input = "In calc.py make add subtract", sessionId = "routes-index", context = new { workspaceRoot = worker.Workspace } });
        Assert.Contains((await worker.Send(Get, "api/repository-index")).Body.GetProperty("files").EnumerateArray(), file => file.GetProperty("path").GetString() == "calc.py");
        // Discovery maps a loose description to calc.py as the first match.
        Assert.Equal("calc.py", (await worker.Send(Post, "api/repository-index/discover", new { prompt = "the calc module" })).Body.GetProperty("files")[0].GetProperty("path").GetString());
    }

    [Fact]
    public async Task A_workspace_file_is_read_and_saved_in_its_own_encoding_and_a_stale_save_is_refused()
    {
        // Reading by relative path returns the file's text.
        File.WriteAllText(Path.Combine(worker.Workspace, "notes.txt"), "hello");
        Assert.Equal("hello", (await worker.Send(Get, "worker/v1/workspaces/files/notes.txt")).Body.GetProperty("content").GetString());
        // The save carries the content it was based on. That content matches the disk, so the
        // write succeeds with 204.
        Assert.Equal(204, (await worker.Send(Post, "worker/v1/workspaces/save-file", new { workspaceId = worker.WorkspaceId, relativePath = "notes.txt", originalContent = "hello", content = "hello world" })).Status);
        // File.WriteAllText wrote UTF-8 without a byte order mark, and the saved bytes keep that
        // encoding.
        Assert.Equal("hello world"u8.ToArray(), File.ReadAllBytes(Path.Combine(worker.Workspace, "notes.txt")));
        // The same original content no longer matches the disk, so the stale save gets 409.
        Assert.Equal(409, (await worker.Send(Post, "worker/v1/workspaces/save-file", new { workspaceId = worker.WorkspaceId, relativePath = "notes.txt", originalContent = "hello", content = "x" })).Status);
    }

    [Fact]
    public async Task An_sdlc_project_stage_is_approved_without_an_override_and_its_work_items_bugs_git_and_release_answer()
    {
        var query = "workspaceId=" + worker.WorkspaceId;
        // Stage finish dates are ten days ahead and the project delivery thirty days ahead.
        var finish = DateTime.UtcNow.AddDays(10).ToString("yyyy-MM-dd");
        // Two stages: Design, and a Release-kind stage named Ship.
        var created = await worker.Send(Post, $"worker/v1/sdlc/projects?{query}", new { name = "Billing App", manager = "Ana", delivery = DateTimeOffset.UtcNow.AddDays(30), stages = new object[] { new { name = "Design", plannedFinish = finish }, new { name = "Ship", plannedFinish = finish, kind = "Release" } } });
        Assert.Equal(201, created.Status);
        // The project's route segment is the slug of its name.
        var project = "worker/v1/sdlc/projects/billing-app";
        // Start, mark criterion c1 met with evidence, and submit; the approval then returns 202
        // and runs as a job.
        await worker.Send(Post, $"{project}/stages/01-design/start?{query}");
        await worker.Send(Post, $"{project}/stages/01-design/criteria/c1?{query}", new { met = true, by = "Ana", evidence = "reviewed" });
        await worker.Send(Post, $"{project}/stages/01-design/submit?{query}");
        var job = await worker.Send(Post, $"{project}/stages/01-design/approve?{query}", new { approver = "Ana" });
        Assert.Equal(202, job.Status);
        // Polls the approval job until done before reading the stage status.
        await WorkerFixture.Until(async () => (await worker.Send(Get, $"{project}/approval-jobs/{job.Body.GetProperty("id").GetString()}?{query}")).Body.GetProperty("done").GetBoolean());
        // The first stage ends Approved without any override being sent.
        Assert.Equal("Approved", (await worker.Send(Get, $"{project}?{query}")).Body.GetProperty("project").GetProperty("stages")[0].GetProperty("status").GetString());

        // The first work item gets the id W-1.
        Assert.Equal("W-1", (await worker.Send(Post, $"{project}/work-items?{query}", new { title = "Invoices", description = "List them", acceptance = new[] { "Shows invoices" } })).Body.GetProperty("id").GetString());
        await worker.Send(Post, $"{project}/bugs?{query}", new { title = "Total is wrong", report = "Off by one", foundIn = "qa", severity = "high", owner = "Ana" });
        // The one bug filed counts as open.
        Assert.Equal(1, (await worker.Send(Get, $"{project}/bugs/metrics?{query}")).Body.GetProperty("open").GetInt32());
        // Git status and the release environments both answer 200 for the workspace.
        Assert.Equal(200, (await worker.Send(Get, $"worker/v1/sdlc/git/status?{query}")).Status);
        Assert.Equal(200, (await worker.Send(Get, $"{project}/release/environments?{query}")).Status);
    }
}
