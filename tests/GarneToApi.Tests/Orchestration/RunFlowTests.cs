/*
 * Tests three pieces that surround a run. The scope resolver finds a file named in the prompt when
 * the index points at another folder. The repository index lists the files of the workspace that
 * the calling code has scoped. The background runner holds a proposed patch for approval, applies
 * it on approval, records the run in history, and lets the task's checkpoint roll the file back.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Checkpoints;
using GarneTo.Api.Core.Agent.Interjection;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Patching;
using GarneTo.Api.Core.Agent.Patching.Engine;
using GarneTo.Api.Core.Agent.Status;
using GarneTo.Api.Core.Agent.Timeline;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.Orchestration;

public class RunFlowTests
{
    /// <summary>
    /// Both the workspace file and the proposed patch's OriginalHash are built from this text, so
    /// the patch matches the file on disk.
    /// </summary>
    private const string Original = "def add(a, b):\n    return a + b\n";

    // The run's model side: proposes one whole-file patch for approval.
    private sealed class ProposingOrchestrator : IAgentOrchestrator
    {
        /// <summary>
        /// Only the request's workspace root is used. Every call proposes the same patch under
        /// approval id "a1", which the rollback test later approves by that id.
        /// </summary>
        public Task<AgentResponse> RunAsync(AgentRequest request, Func<AgentStreamEvent, Task>? emitAsync = null, CancellationToken cancellationToken = default) =>
            Task.FromResult(new AgentResponse
            {
                Type = "modify",
                Status = "ApprovalRequired",
                ApprovalId = "a1",
                PendingApprovalPatches =
                [
                    new PendingApprovalPatch
                    {
                        // The proposed content turns "a + b" into "a - b", and the assertions look
                        // for that text after approval.
                        ApprovalId = "a1", WorkspaceRoot = request.Context.WorkspaceRoot!, TargetPath = "calc.py",
                        OriginalHash = new ContentHashService().Compute(Original), ProposedContent = Original.Replace("a + b", "a - b")
                    }
                ]
            });
    }

    // Answers like an index built for another folder than the run's workspace.
    private sealed class OtherRootIndex : GarneTo.Api.Core.Repository.IRepositoryIndexService
    {
        /// <summary>
        /// Reports the system temp folder as its root, which is not the run's workspace.
        /// </summary>
        public RepositoryIndexSnapshot GetSnapshot() => new() { RootPath = Path.GetTempPath() };

        public Task RefreshAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    private static string Workspace()
    {
        // A unique folder under the temp path, so that parallel or repeated tests do not share
        // calc.py.
        var root = Path.Combine(Path.GetTempPath(), "runflow-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "calc.py"), Original);
        return root;
    }

    [Fact]
    public void A_write_task_naming_a_workspace_file_the_client_did_not_scope_resolves_to_that_file()
    {
        var root = Workspace();
        var request = new AgentRequest { Input = "In calc.py make add subtract", Context = new() { WorkspaceRoot = root } };
        var intent = new IntentParser().Parse(request);
        // A real AgentScopeResolutionService over an index for another folder, so calc.py can only
        // be found from its mention in the prompt.
        var resolver = new CanonicalScopeResolver(
            new AgentScopeResolutionService(
                AgentOrchestratorRunTests.Unused.Of<GarneTo.Api.Core.Repository.IFileDiscoveryService>(), new OtherRootIndex(),
                new PowerShellScopeFileSearchFallbackResolver(), Options.Create(new ScopeResolutionOptions()),
                NullLogger<AgentScopeResolutionService>.Instance),
            NullLogger<CanonicalScopeResolver>.Instance);

        // Resolved as a Modify task in execution mode; the expected scope is exactly the one file
        // named.
        var scope = resolver.Resolve(request, intent, CanonicalRequestEnvelopeAdapter.CreatePromptEnvelope(intent, TaskType.Modify), TaskType.Modify, isExecutionMode: true);

        Assert.Equal(["calc.py"], scope.ScopeDecision.Files);
    }

    [Fact]
    public void The_repository_index_follows_the_workspace_of_the_run_asking()
    {
        var root = Workspace();
        var workspaces = new WorkspaceExecutionContextAccessor();
        // The options point the index at the temp folder. The snapshot must still list only
        // calc.py, because the scope started below overrides that root.
        var index = new GarneTo.Api.Core.Repository.RepositoryIndexService(
            Options.Create(new GarneTo.Api.Core.Repository.RepositoryIndexOptions { RootPath = Path.GetTempPath() }),
            GarneTo.Api.Core.Repository.NullRepositoryIndexCache.Instance, NullLogger<GarneTo.Api.Core.Repository.RepositoryIndexService>.Instance, workspaces);

        // The scope stays open until the test ends, and disposing it ends the workspace override.
        using var _ = workspaces.BeginScope(root);

        Assert.Equal(["calc.py"], index.GetSnapshot().Files.Select(file => file.Path));
    }

    [Fact]
    public async Task An_approved_edit_is_listed_in_run_history_and_the_task_rollback_restores_the_file()
    {
        var root = Workspace();
        // Only the services the runner and the patch flow use are registered, with the model side
        // replaced by ProposingOrchestrator.
        var services = new ServiceCollection()
            .AddLogging()
            .AddScoped<IAgentOrchestrator, ProposingOrchestrator>()
            .AddScoped<IPatchApplicationEngine, PatchApplicationEngine>()
            .AddSingleton<ICheckpointManager, CheckpointManager>()
            .AddSingleton<IAgentRunStateStore, AgentRunStateStore>()
            .AddSingleton<IAgentNarrationService, AgentNarrationService>()
            .AddSingleton<IAgentStatusContextAccessor, AgentStatusContextAccessor>()
            .AddSingleton<IAgentTimelineService, AgentTimelineService>()
            .AddSingleton<IAgentStatusPublisher, AgentStatusPublisher>()
            .BuildServiceProvider();
        var runner = new AgentBackgroundTaskRunner(services.GetRequiredService<IServiceScopeFactory>(), new AgentInterjectionQueue(), NullLogger<AgentBackgroundTaskRunner>.Instance);
        // The runner is started before the request is queued so that the request gets processed.
        await runner.StartAsync(CancellationToken.None);
        var queued = runner.Enqueue(new AgentBackgroundTaskRequest
        {
            AgentRequest = new AgentRequest { Input = "In calc.py make add subtract", Context = new() { WorkspaceRoot = root } }
        });
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The event stream is drained on another task. It ends when the run finishes, or after 20
        // seconds through the timeout token.
        var events = Task.Run(async () => { await foreach (var _ in runner.StreamEventsAsync(queued.TaskId, timeout.Token)) { } });
        // Polls every 10 ms, up to 2,000 times (about 20 seconds), until the run is waiting for
        // approval. The ! assumes that state exists for the queued task.
        for (var wait = 0; runner.GetState(queued.TaskId)!.Status != "approvalRequired" && wait < 2000; wait++) await Task.Delay(10);
        var history = services.GetRequiredService<IAgentRunStateStore>();
        // While the run waits for approval, run history still reports it as running.
        Assert.True(history.ListRecent().Single(run => run.TaskId == queued.TaskId).IsRunning);

        // Approving "a1" lets the run apply the patch. On failure, reason is shown as the
        // assertion message.
        Assert.True(runner.TryApprove(queued.TaskId, "a1", out _, out var reason), reason);
        // Waiting for the stream to end ensures the run has finished before the file and history
        // are checked.
        await events;
        Assert.Contains("a - b", File.ReadAllText(Path.Combine(root, "calc.py")));
        Assert.True(history.ListRecent().Single(run => run.TaskId == queued.TaskId).IsCompleted);

        // Rolling back by task id restores exactly one file to Original, which shows a checkpoint
        // was taken before the patch was written.
        var rollback = new RollbackManager(services.GetRequiredService<ICheckpointManager>()).Rollback(queued.TaskId);
        Assert.Equal(1, rollback.RestoredFiles);
        Assert.Equal(Original, File.ReadAllText(Path.Combine(root, "calc.py")));
        await runner.StopAsync(CancellationToken.None);
    }
}
