/*
 * Drives the background task runner with a fake orchestrator resolved from a scoped DI container.
 * The fake sends one status event and returns a response with the chosen status and a fixed
 * approval id. Run starts the runner, enqueues one task and starts collecting its event stream at
 * once, before any assertion. The stream ends when the task ends, or is cut off after ten seconds.
 * Tests cover a task that completes and a task that stops for approval and is then rejected.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Interjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GarneToApi.Tests.State;

public class BackgroundTaskRunnerTests
{
    /// <summary>
    /// The fake requires a stream callback and tags its event with the request's OwnerTaskId; the
    /// approval id is always "approval-1".
    /// </summary>
    private sealed class Orchestrator(string status) : IAgentOrchestrator
    {
        public async Task<AgentResponse> RunAsync(AgentRequest request, Func<AgentStreamEvent, Task>? onStream = null, CancellationToken cancellationToken = default)
        {
            await onStream!(new AgentStreamEvent { Type = "status", CurrentStep = "reading", Progress = 40, TaskId = request.OwnerTaskId });
            return new AgentResponse { Type = "modify", Status = status, ApprovalId = "approval-1", Content = "done" };
        }
    }

    /// <summary>
    /// Events is started here and awaited later, so no event is missed while the test checks other
    /// state.
    /// </summary>
    private static async Task<(AgentBackgroundTaskRunner Runner, AgentBackgroundTaskState State, Task<List<AgentStreamEvent>> Events)> Run(string status)
    {
        var services = new ServiceCollection().AddScoped<IAgentOrchestrator>(_ => new Orchestrator(status)).BuildServiceProvider();
        var runner = new AgentBackgroundTaskRunner(services.GetRequiredService<IServiceScopeFactory>(), new AgentInterjectionQueue(), NullLogger<AgentBackgroundTaskRunner>.Instance);
        await runner.StartAsync(CancellationToken.None);
        var state = runner.Enqueue(new AgentBackgroundTaskRequest { SessionId = "s1", AgentRequest = new AgentRequest { Input = "fix it" } });
        return (runner, state, Events(runner, state.TaskId));
    }

    private static async Task<List<AgentStreamEvent>> Events(AgentBackgroundTaskRunner runner, string taskId)
    {
        var events = new List<AgentStreamEvent>();
        // The timeout bounds the wait in case the stream never completes.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await foreach (var item in runner.StreamEventsAsync(taskId, timeout.Token)) events.Add(item);
        return events;
    }

    [Fact]
    public async Task A_queued_task_runs_in_the_background_and_its_events_stream_until_it_ends()
    {
        var (runner, queued, streaming) = await Run("Completed");
        var events = await streaming;

        // The state returned by Enqueue still reads "queued" after the task has finished.
        Assert.Equal("queued", queued.Status);
        // Two events arrive: the fake's "reading" status, then a closing event with no step.
        Assert.Equal(["reading", null], events.Select(item => item.CurrentStep));
        Assert.Equal("done", events[^1].Type);
        var done = runner.GetState(queued.TaskId)!;
        Assert.Equal("completed", done.Status);
        Assert.Equal("done", done.Response!.Content);
        // States are grouped by the request's SessionId, "s1" here.
        Assert.Equal(queued.TaskId, Assert.Single(runner.GetStatesByConversation("s1")).TaskId);
        // A finished task can no longer be cancelled or interjected.
        Assert.False(runner.TryCancel(queued.TaskId, out _));
        Assert.False(runner.TryInterject(queued.TaskId, "more", out _, out _));
    }

    [Fact]
    public async Task A_task_waiting_for_approval_takes_only_its_own_approval_id()
    {
        var (runner, queued, events) = await Run("ApprovalRequired");

        // Polls up to 500 times 10 ms, about 5 s, because the task reaches approvalRequired in the
        // background.
        for (var wait = 0; runner.GetState(queued.TaskId)!.Status != "approvalRequired" && wait < 500; wait++) await Task.Delay(10);
        Assert.Equal("approvalRequired", runner.GetState(queued.TaskId)!.Status);
        // A rejection with some other approval id is refused and gives a reason.
        Assert.False(runner.TryReject(queued.TaskId, "approval-other", out _, out var reason));
        Assert.NotNull(reason);
        // The matching rejection cancels the task, its stream ends with an "error" event, and a
        // later approval fails.
        Assert.True(runner.TryReject(queued.TaskId, "approval-1", out var rejected, out _));
        Assert.Equal("cancelled", rejected!.Status);
        Assert.Equal("error", (await events)[^1].Type);
        Assert.False(runner.TryApprove(queued.TaskId, "approval-1", out _, out _));
    }
}
