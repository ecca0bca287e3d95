/*
 * Checks that run history outlives the worker that produced it. The first test runs a real
 * background task through AgentBackgroundTaskRunner with a file-backed IAgentStateStore. It then
 * asks a SessionContextEngine with an empty run state store, as a later worker would have, to list
 * the history, and expects the finished run in it. The second test records two completed runs, one
 * with a conversation and one without, next to saved session records, and expects one entry for
 * each, carrying the session's objective. Each call to Folder gives a fresh temporary directory.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Checkpoints;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Interjection;
using GarneTo.Api.Core.Agent.Persistence;
using GarneTo.Api.Core.Agent.Session;
using GarneTo.Api.Core.Agent.Status;
using GarneTo.Api.Core.Agent.Timeline;
using GarneTo.Api.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static GarneToApi.Tests.Orchestration.AgentOrchestratorRunTests;

namespace GarneToApi.Tests.Tasks;

public class RunHistoryTests
{
    private sealed class AnsweringOrchestrator : IAgentOrchestrator
    {
        /// <summary>
        /// Every run completes at once with a fixed answer, so the test only exercises how the run
        /// is recorded.
        /// </summary>
        public Task<AgentResponse> RunAsync(AgentRequest request, Func<AgentStreamEvent, Task>? emitAsync = null, CancellationToken cancellationToken = default) =>
            Task.FromResult(new AgentResponse { Type = "answer", Status = "Completed", Content = "add returns a + b." });
    }

    /// <summary>
    /// Creates a new uniquely named folder under the temp path on each call.
    /// </summary>
    private static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "history-" + Guid.NewGuid().ToString("N"))).FullName;

    // A worker's history as a worker started later sees it: its own run state is empty.
    private static SessionContextEngine LaterWorker(string sessions, IAgentRunStateStore runs, string states) => new(
        new FileSessionContextStore(sessions), new SessionContextKeyResolver(), runs,
        Unused.Of<IConversationBudgetResolver>(), Unused.Of<IInvestigationCheckpointStore>(),
        NullLogger<SessionContextEngine>.Instance, new FileAgentStateStore(states));

    [Fact]
    public async Task A_finished_run_is_listed_by_a_worker_started_after_it()
    {
        var states = Folder();
        var services = new ServiceCollection()
            .AddLogging()
            .AddScoped<IAgentOrchestrator, AnsweringOrchestrator>()
            .AddSingleton<IAgentRunStateStore, AgentRunStateStore>()
            .AddSingleton<IAgentStatusContextAccessor, AgentStatusContextAccessor>()
            .AddSingleton<IAgentNarrationService, AgentNarrationService>()
            .AddSingleton<IAgentTimelineService, AgentTimelineService>()
            .AddSingleton<IAgentStatusPublisher, AgentStatusPublisher>()
            .AddSingleton<IAgentStateStore>(new FileAgentStateStore(states))
            .BuildServiceProvider();
        var runner = new AgentBackgroundTaskRunner(services.GetRequiredService<IServiceScopeFactory>(), new AgentInterjectionQueue(), NullLogger<AgentBackgroundTaskRunner>.Instance);
        await runner.StartAsync(CancellationToken.None);
        var queued = runner.Enqueue(new AgentBackgroundTaskRequest { AgentRequest = new AgentRequest { Input = "What does add do?", Context = new() { WorkspaceRoot = Folder() } } });
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Reading the stream to its end waits for the task to finish, and the 20-second token
        // bounds that wait.
        await foreach (var _ in runner.StreamEventsAsync(queued.TaskId, timeout.Token)) { }
        // The runner is stopped before the history is read, so the entry has to come from the
        // states folder rather than from this runner.
        await runner.StopAsync(CancellationToken.None);

        // The later worker has an empty sessions folder and an empty run state store, and is given
        // a new workspace folder as its argument; only the states folder links it to the run.
        var run = Assert.Single(await LaterWorker(Folder(), new AgentRunStateStore(), states).ListRunHistoryAsync(Folder()));

        Assert.Equal(queued.TaskId, run.TaskId);
        Assert.True(run.IsCompleted);
    }

    [Fact]
    public async Task A_run_and_its_session_make_one_history_entry_with_or_without_a_conversation()
    {
        var workspace = Folder();
        var sessions = Folder();
        await new FileSessionContextStore(sessions).SaveAsync(new SessionContextRecord
        {
            SessionId = new SessionContextKeyResolver().Resolve("c1", workspace)!, WorkspaceRoot = workspace, ActiveObjective = "Make add subtract"
        });
        var runs = new AgentRunStateStore();
        // A terminal Completed event for task-1 in conversation c1.
        runs.Record(new AgentStatusEvent { TaskId = "task-1", ConversationId = "c1", Stage = AgentStage.Completed, IsTerminal = true });
        // A run without a conversation runs under its own task id as its session.
        await new FileSessionContextStore(sessions).SaveAsync(new SessionContextRecord
        {
            SessionId = new SessionContextKeyResolver().Resolve("task-2", workspace)!, WorkspaceRoot = workspace, ActiveObjective = "Explain add"
        });
        // This event has no ConversationId, so its session is the one saved under "task-2".
        runs.Record(new AgentStatusEvent { TaskId = "task-2", Stage = AgentStage.Completed, IsTerminal = true });

        var history = await LaterWorker(sessions, runs, Folder()).ListRunHistoryAsync(workspace);

        // The entries are sorted by task id before comparing, because the test does not assert the
        // listing's own order.
        Assert.Equal([("task-1", "Make add subtract"), ("task-2", "Explain add")],
            history.Select(run => (run.TaskId, run.Objective)).OrderBy(run => run.TaskId));
    }
}
