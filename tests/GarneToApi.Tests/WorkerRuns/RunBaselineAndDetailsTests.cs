/*
 * Holds two run checks. The first drives an orchestrator in-process with a provider that always
 * proposes creating Lib/Greet.cs, then rolls back through the same CheckpointManager and expects
 * the workspace to hold only Calc.cs again. The second runs an approved task on the built worker
 * and compares the llmCalls count on its completed event with the model-gateway requests the fake
 * cloud saw during that run.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Checkpoints;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.Persistence;
using GarneToApi.Tests.Orchestration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.WorkerRuns;

public sealed class RunBaselineAndDetailsTests(WorkerFixture worker) : IClassFixture<WorkerFixture>
{
    [Fact]
    public async Task A_run_that_creates_a_file_rolls_back_to_its_baseline_without_the_file()
    {
        var root = AgentOrchestratorRunTests.Workspace();
        // The approval settings file sits in its own fresh temporary folder, and the settings
        // saved into it allow file edits.
        var settings = new FileApprovalSettingsStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "approval-settings.json"));
        settings.Save(null, 1, new ApprovalSettings { EditFiles = true });
        // The same CheckpointManager goes to the orchestrator and to the RollbackManager, so the
        // rollback sees the checkpoints the run made.
        var checkpoints = new CheckpointManager();
        // The edit has an empty search text and the whole new class as its replacement, aimed at a
        // file and folder that do not exist yet.
        var edit = """{"edits":[{"targetPath":"Lib/Greet.cs","search":"","replace":"public static class Greet\n{\n}\n"}]}""";

        var done = await RunCoreJoinTests.Orchestrator(new RunCoreJoinTests.RecordingProvider(_ => edit), root,
            policy: new ExecutionModePolicyEngine(Options.Create(new ExecutionModePolicyOptions()), NullLogger<ExecutionModePolicyEngine>.Instance),
            settings: settings, checkpoints: checkpoints).RunAsync(new AgentRequest
            {
                Input = "Add a new file Lib/Greet.cs with a Greet class", TaskType = TaskType.Modify, TargetPath = "Lib/Greet.cs", OwnerTaskId = "t1",
                Context = new() { WorkspaceRoot = root }
            });
        // The run's content is the failure message if the file was not created.
        Assert.True(File.Exists(Path.Combine(root, "Lib", "Greet.cs")), done.Content);

        // The rollback is keyed by the OwnerTaskId given to the request.
        new RollbackManager(checkpoints).Rollback("t1");

        // The workspace must list only Calc.cs, so the Lib folder made for the new file has to be
        // gone as well.
        Assert.Equal(["Calc.cs"], Directory.GetFileSystemEntries(root).Select(Path.GetFileName));
    }

    [Fact]
    public async Task A_finished_run_shows_its_own_start_and_its_events_with_the_model_calls_it_made()
    {
        // Requests are counted before and after the run, so model calls made by earlier tests on
        // the shared fixture do not count.
        int ModelCalls() => worker.Cloud.Requests.Count(seen => seen.PathAndQuery == "/api/model-gateway/v1/generate");
        var before = ModelCalls();
        var task = (await worker.Send(HttpMethod.Post, "worker/v1/tasks", new { workspaceId = worker.WorkspaceId, prompt = "In calc.py make add subtract", mode = "dev", conversationId = "gapsb-show" })).Body.GetProperty("taskId").GetString()!;
        System.Text.Json.JsonElement waiting = default;
        // The last reply is kept so its approvalId can be sent with the approval.
        await WorkerFixture.Until(async () => (waiting = (await worker.Send(HttpMethod.Get, $"worker/v1/tasks/{task}")).Body).GetProperty("status").GetString() == "awaiting_approval");
        await worker.Send(HttpMethod.Post, $"worker/v1/tasks/{task}/approve", new { approvalId = waiting.GetProperty("result").GetProperty("approvalId").GetString(), idempotencyKey = "a1" });

        var details = (await worker.Send(HttpMethod.Get, $"worker/v1/runs/{task}/details")).Body;

        var run = details.GetProperty("run");
        Assert.True(run.GetProperty("startedAtUtc").GetDateTimeOffset() < run.GetProperty("completedAtUtc").GetDateTimeOffset());
        var done = Assert.Single(details.GetProperty("events").EnumerateArray(), e => e.GetProperty("eventType").GetString() == "completed");
        // llmCalls is read as a string and must equal the number of generate requests made during
        // this task.
        Assert.Equal($"{ModelCalls() - before}", done.GetProperty("payload").GetProperty("statusEvent").GetProperty("metadata").GetProperty("llmCalls").GetString());
    }
}
