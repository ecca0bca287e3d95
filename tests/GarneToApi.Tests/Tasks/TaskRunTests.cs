/*
 * Follows a background task through its state, its event stream and its control calls. StartAsync
 * wires a ScriptedOrchestrator into AgentBackgroundTaskRunner, optionally with a usage tracker,
 * pending action decisions and surface leases, and enqueues one task that expects an interactive
 * surface. EventsAsync collects that task's stream until it ends. The tests cover cancelling
 * during an approval wait, a run that throws, usage metadata on the final event, and a run held by
 * ActionGate until ActionDecisionCoordinator submits an approval.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Interjection;
using GarneTo.Api.Core.Agent.Usage;
using GarneTo.Api.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GarneToApi.Tests.Tasks;

/// <summary>A task run as the command line follows it: its state, its events and its control calls.</summary>
public class TaskRunTests
{
    // The run's model side, played by the test: each task's run is the function the test hands in.
    private sealed class ScriptedOrchestrator(Func<AgentRequest, Func<AgentStreamEvent, Task>?, Task<AgentResponse>> run) : IAgentOrchestrator
    {
        public Task<AgentResponse> RunAsync(AgentRequest request, Func<AgentStreamEvent, Task>? emitAsync = null, CancellationToken cancellationToken = default) =>
            run(request, emitAsync);
    }

    /// <summary>
    /// Returns the started runner and the id of its single enqueued task; the optional services are
    /// passed straight to the runner's constructor.
    /// </summary>
    private static async Task<(AgentBackgroundTaskRunner Runner, string TaskId)> StartAsync(
        Func<AgentRequest, Func<AgentStreamEvent, Task>?, Task<AgentResponse>> run,
        IAgentRunUsageTracker? usage = null, PendingActionDecisions? pending = null, SurfaceLeaseRegistry? leases = null)
    {
        var services = new ServiceCollection().AddLogging().AddScoped<IAgentOrchestrator>(_ => new ScriptedOrchestrator(run)).BuildServiceProvider();
        var runner = new AgentBackgroundTaskRunner(services.GetRequiredService<IServiceScopeFactory>(), new AgentInterjectionQueue(),
            NullLogger<AgentBackgroundTaskRunner>.Instance, usage, pendingActions: pending, surfaceLeases: leases);
        await runner.StartAsync(CancellationToken.None);
        var task = runner.Enqueue(new AgentBackgroundTaskRequest
        {
            InteractiveSurfaceExpected = true,
            AgentRequest = new AgentRequest { Input = "In calc.py make add subtract", Context = new() { WorkspaceRoot = Path.GetTempPath() } }
        });
        return (runner, task.TaskId);
    }

    /// <summary>
    /// Reads until the runner ends the stream; the 20-second token keeps a stuck stream from
    /// hanging the test.
    /// </summary>
    private static async Task<List<AgentStreamEvent>> EventsAsync(AgentBackgroundTaskRunner runner, string taskId)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var events = new List<AgentStreamEvent>();
        await foreach (var item in runner.StreamEventsAsync(taskId, timeout.Token)) events.Add(item);
        return events;
    }

    [Fact]
    public async Task Cancelling_a_task_that_waits_for_approval_ends_it()
    {
        // Every call asks for approval, so the task stays in approvalRequired until something else
        // ends it.
        var (runner, taskId) = await StartAsync((_, _) => Task.FromResult(new AgentResponse { Type = "modify", Status = "ApprovalRequired", ApprovalId = "a1" }));
        // Collection starts before the cancel so that the stream's last event can be checked
        // afterwards.
        var events = EventsAsync(runner, taskId);
        for (var wait = 0; runner.GetState(taskId)!.Status != "approvalRequired" && wait < 500; wait++) await Task.Delay(10);
        Assert.Equal("approvalRequired", runner.GetState(taskId)!.Status);

        // TryCancel returns the task's new state straight away, and that state is already
        // cancelled.
        Assert.True(runner.TryCancel(taskId, out var state));

        Assert.Equal("cancelled", state!.Status);
        // The stream of a cancelled task ends with an error event.
        Assert.Equal("error", (await events)[^1].Type);
    }

    [Fact]
    public async Task A_failed_run_closes_its_events_with_an_error_event()
    {
        // An exception thrown by the run becomes the final event, carrying its message.
        var (runner, taskId) = await StartAsync((_, _) => throw new InvalidOperationException("provider down"));

        var last = (await EventsAsync(runner, taskId))[^1];

        Assert.Equal("error", last.Type);
        Assert.Equal("provider down", last.Message);
    }

    [Fact]
    public async Task A_completed_run_reports_its_model_calls_in_its_final_event()
    {
        var usage = new AgentRunUsageTracker();
        var (runner, taskId) = await StartAsync((_, _) =>
        {
            // One call is recorded with 250 as its second argument; the final event reports it as
            // llmCalls 1 and promptTokens 250.
            usage.RecordModelCall("stand-in", 250, 0, 23, 273);
            return Task.FromResult(new AgentResponse { Type = "generate", Status = "Completed", Content = "calc.py adds." });
        }, usage);

        var last = (await EventsAsync(runner, taskId))[^1];

        Assert.Equal("done", last.Type);
        // Metadata values are strings.
        Assert.Equal("1", last.StatusEvent!.Metadata["llmCalls"]);
        Assert.Equal("250", last.StatusEvent.Metadata["promptTokens"]);
    }

    [Fact]
    public async Task A_run_held_at_an_action_shows_the_action_until_the_user_decides()
    {
        var root = Directory.CreateTempSubdirectory("garneto-tasks-").FullName;
        var pending = new PendingActionDecisions();
        var leases = new SurfaceLeaseRegistry();
        var settings = new FileApprovalSettingsStore(Path.Combine(root, "approvals.json"));
        var grants = new SessionGrantStore();
        // The gate and the runner share the same pending decisions and surface leases, which is
        // how the held action appears in the runner's state.
        var gate = new ActionGate(settings, grants, pending, leases);
        var (runner, taskId) = await StartAsync(async (request, emit) =>
        {
            // The action is requested under OwnerTaskId, and the decision is later submitted under
            // the runner's task id for the same action.
            var decision = await gate.RequestAsync(new ActionRequest
            {
                ActionId = "run-1", TaskId = request.OwnerTaskId!, Tool = "run_command",
                Parts = [new ActionPart(ActionCategory.RunCommand, ActionScope.Workspace)], Targets = ["pytest"], Risk = ActionRisk.Low
            }, request, emit, CancellationToken.None);
            // An approved decision completes the run; a refusal fails it.
            return new AgentResponse { Type = "generate", Status = decision.Approved ? "Completed" : "Failed", Content = "ran pytest" };
        }, pending: pending, leases: leases);
        var events = EventsAsync(runner, taskId);

        AgentBackgroundTaskState state;
        // Polls until the runner's state carries a pending action; state keeps the last value that
        // was read.
        for (var wait = 0; (state = runner.GetState(taskId)!).PendingAction is null && wait < 500; wait++) await Task.Delay(10);
        Assert.Equal("approvalRequired", state.Status);
        Assert.Equal("run_command", state.PendingAction!.Tool);

        // Submitting "approve" with "once" for action run-1 is accepted and releases the gate.
        Assert.Equal(ActionDecisionSubmissionStatus.Accepted, new ActionDecisionCoordinator(pending, grants, settings).Submit(taskId, "run-1", "approve", "once", "").Status);
        // After the decision the run completes, and its stream ends with "done".
        Assert.Equal("done", (await events)[^1].Type);
        Assert.Equal("completed", runner.GetState(taskId)!.Status);
    }
}
