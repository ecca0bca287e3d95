/*
 * Tests the pieces of LlmInvestigationLoop that run without a full investigation. ExecuteReadAsync
 * is called directly for read_file, search_files and wait_for_background_output. Its observations
 * are JSON whose "message" property is checked. A further test checks the fallback when the
 * model's reply is not JSON. Static helpers are also checked: they classify objectives, pick
 * distinctive route segments from a URL, and trim repeated file reads from the observation
 * history.
 */
using System.Text.Json;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Memory;
using GarneTo.Api.Core.Agent.Timeline;
using GarneTo.Api.Core.Agent.Tools.Shell;
using GarneTo.Api.Core.Repository;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.Investigation;

public class InvestigationTurnsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("garneto-turns-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Create throws, so any test using this factory fails with this message if it reaches a model
    /// call.
    /// </summary>
    private sealed class NoModels : ILLMProviderFactory
    {
        public ILLMProvider Create(bool useLocal) => throw new InvalidOperationException("no model in this test");
    }

    /// <summary>
    /// The reply is prose flagged as unsuccessful with failure type InvalidJsonResponse and a
    /// default payload.
    /// </summary>
    private sealed class ProseModel : ILLMProvider, ILLMProviderFactory
    {
        public ILLMProvider Create(bool useLocal) => this;

        public Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult(new LlmProviderResponse(default, "Sure - the total is computed in Order.", 10, 8, 2, "complete",
                Success: false, FailureType: "InvalidJsonResponse"));

        public IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// The policy, index, audit trail and memory services are real and rooted at _root; the gate is
    /// null, and a background manager is passed only when a test supplies one.
    /// </summary>
    private LlmInvestigationLoop Loop(ILLMProviderFactory? models = null, BackgroundProcessManager? background = null)
    {
        var policyOptions = Options.Create(new AgentPolicyControlOptions());
        var policy = new AgentPolicyControlService(policyOptions, NullLogger<AgentPolicyControlService>.Instance);
        var index = new RepositoryIndexService(Options.Create(new RepositoryIndexOptions { RootPath = _root }),
            NullRepositoryIndexCache.Instance, NullLogger<RepositoryIndexService>.Instance);
        return new LlmInvestigationLoop(models ?? new NoModels(), index, policy, new AgentAuditTrailService(policyOptions, policy),
            new AgentTimelineService(), new AgentMemoryService(NullLogger<AgentMemoryService>.Instance),
            NullLogger<LlmInvestigationLoop>.Instance, actionGate: null!, backgroundProcesses: background);
    }

    /// <summary>
    /// Clone gives an element that does not depend on the parsed document.
    /// </summary>
    private static JsonElement Args(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>
    /// Returns the "message" property of an observation's JSON, where the tests look for their
    /// expected text.
    /// </summary>
    private static string Message(string observation) => JsonDocument.Parse(observation).RootElement.GetProperty("message").GetString()!;

    [Fact]
    public async Task A_read_returns_the_asked_window_and_paths_outside_the_workspace_or_missing_fail()
    {
        Directory.CreateDirectory(Path.Combine(_root, "src"));
        // The file has four lines: "class Order", "{", "    int Total;", "}".
        File.WriteAllText(Path.Combine(_root, "src", "order.cs"), "class Order\n{\n    int Total;\n}\n");
        var loop = Loop();
        var request = new LlmInvestigationRequest { TaskId = "t1", WorkspaceRoot = _root, Objective = "where is the total" };

        var read = await loop.ExecuteReadAsync(new InvestigationReadCall(0, "read_file", Args("""{"path":"src/order.cs","offset":2,"limit":2}""")), request, _root, CancellationToken.None);
        // "../" leads out of the workspace root and must be refused.
        var outside = await loop.ExecuteReadAsync(new InvestigationReadCall(1, "read_file", Args("""{"path":"../elsewhere.cs"}""")), request, _root, CancellationToken.None);
        // A path inside the root that does not exist fails with a message naming the path as
        // given.
        var missing = await loop.ExecuteReadAsync(new InvestigationReadCall(2, "read_file", Args("""{"path":"src/none.cs"}""")), request, _root, CancellationToken.None);

        Assert.True(read.Succeeded);
        Assert.Contains("lines 2-3 of 4", Message(read.Observation));
        Assert.Equal("{\n    int Total;", Assert.Single(read.Sections).Content);
        Assert.False(outside.Succeeded);
        Assert.Contains("outside the approved workspace root", Message(outside.Observation));
        Assert.False(missing.Succeeded);
        Assert.StartsWith("No file exists at 'src/none.cs'", Message(missing.Observation));
    }

    [Fact]
    public async Task A_search_without_a_path_covers_the_workspace_and_describes_the_name_it_found()
    {
        Directory.CreateDirectory(Path.Combine(_root, "src"));
        File.WriteAllText(Path.Combine(_root, "src", "order.cs"), "class Order\n{\n    int Total;\n}\n");

        // No path argument is given, so the search covers the whole workspace and finds the one
        // "Total" in src/order.cs.
        var search = await Loop().ExecuteReadAsync(new InvestigationReadCall(0, "search_files", Args("""{"pattern":"Total"}""")),
            new LlmInvestigationRequest { TaskId = "t4", WorkspaceRoot = _root }, _root, CancellationToken.None);

        Assert.True(search.Succeeded, search.Observation);
        Assert.StartsWith("Found 1 match(es).", Message(search.Observation));
        Assert.Equal(["src/order.cs"], search.Files.Select(file => file.Replace('\\', '/')));
    }

    [Fact]
    public async Task A_model_reply_that_is_no_json_ends_the_run_as_a_clarification_request()
    {
        // The model reply is prose, and the run ends as a clarification request with a fixed
        // message.
        var result = await Loop(new ProseModel()).InvestigateAsync(
            new LlmInvestigationRequest { TaskId = "t2", WorkspaceRoot = _root, Objective = "where is the total" });

        Assert.Equal("clarification_request", result.FinalKind);
        Assert.Equal("I could not parse the investigation response.", result.FinalContent);
    }

    [Fact]
    public async Task Waiting_on_a_background_command_reports_its_met_criterion_and_only_for_the_task_that_started_it()
    {
        var background = new BackgroundProcessManager();
        // The command prints "ready" and then sleeps for 5 seconds, so the ready pattern matches
        // long before it exits; it is started for task t3.
        var started = background.Start("t3", "echo server ready; sleep 5", _root, successCriteria: "the server says ready", readyPattern: "ready");
        var loop = Loop(background: background);
        // The $$ raw string keeps single braces literal, while {{ }} inserts the handle; the
        // timeout is 20 seconds.
        var wait = Args($$"""{"handle":"{{started.Process!.Handle}}","timeoutSeconds":20}""");
        try
        {
            var own = await loop.ExecuteReadAsync(new InvestigationReadCall(0, "wait_for_background_output", wait),
                new LlmInvestigationRequest { TaskId = "t3" }, _root, CancellationToken.None);
            // The same handle under another task id must be refused.
            var foreign = await loop.ExecuteReadAsync(new InvestigationReadCall(0, "wait_for_background_output", wait),
                new LlmInvestigationRequest { TaskId = "other" }, _root, CancellationToken.None);

            Assert.True(own.Succeeded, own.Observation);
            Assert.Contains("MET THE SUCCESS CRITERIA", Message(own.Observation));
            Assert.False(foreign.Succeeded);
            Assert.Contains("belongs to this task", Message(foreign.Observation));
        }
        finally
        {
            // The finally block stops t3's processes so the sleeping command does not outlive the
            // test, even when an assertion fails.
            background.StopAllForTask("t3");
        }
    }

    [Fact]
    public void Only_a_bare_complaint_with_nothing_to_look_at_is_underspecified()
    {
        // A bare complaint or a request to fix an unnamed bug counts as underspecified; naming an
        // identifier, stating expected behaviour or describing a feature does not.
        Assert.True(LlmInvestigationLoop.IsUnderspecifiedObjective("it's broken"));
        Assert.True(LlmInvestigationLoop.IsUnderspecifiedObjective("please fix the bug"));
        Assert.False(LlmInvestigationLoop.IsUnderspecifiedObjective("fix the bug in InvoiceTotals"));
        Assert.False(LlmInvestigationLoop.IsUnderspecifiedObjective("the total should include tax"));
        Assert.False(LlmInvestigationLoop.IsUnderspecifiedObjective("add a dark mode toggle to the settings page"));
        // The same objective counts as answer-in-chat only when it says "in the chat".
        Assert.True(LlmInvestigationLoop.IsAnswerInChatObjective("explain the order flow in the chat"));
        Assert.False(LlmInvestigationLoop.IsAnswerInChatObjective("explain the order flow"));
    }

    [Fact]
    public void Route_segments_leave_out_the_ubiquitous_and_parameter_parts()
    {
        // The expected segments leave out the host, "api", "v1", the numeric id 42 and the query
        // string, keeping "invoices" and "refund".
        Assert.Equal(["invoices", "refund"], LlmInvestigationLoop.ExtractDistinctiveRouteSegments("https://shop.test/api/v1/invoices/42/refund?x=1"));
    }

    [Fact]
    public void The_sliding_window_keeps_only_the_latest_read_of_a_file_window()
    {
        // Builds an observation in the read_file shape, with a path, a start line and numbered
        // text.
        static string Read(string path, int start, string text) => JsonSerializer.Serialize(new
        {
            tool = "read_file", succeeded = true, message = "read",
            output = new { path, startLine = start, numbered = text }
        });
        var older = Read("src/a.cs", 1, "old");
        var other = Read("src/a.cs", 40, "further down");
        var newer = Read("src/a.cs", 1, "new");

        var window = LlmInvestigationLoop.ApplyObservationSlidingWindow([older, other, newer]);

        Assert.Equal([other, newer], window);
    }
}
