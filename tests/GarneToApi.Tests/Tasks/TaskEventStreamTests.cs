/*
 * Checks that StreamEventsAsync gives one continuous stream across an approval pause. The
 * orchestrator's first call emits "reading" and asks for approval; after TryApprove it is called
 * again with HighRiskApproved set, emits "writing" and ends Paused. The test reads the stream on
 * its own task and confirms the stream is still open while the task waits. It then approves and
 * checks the three events in order.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Interjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GarneToApi.Tests.Tasks;

/// <summary>A task's event stream as the command line reads it: one stream from the start of the task to its final event.</summary>
public class TaskEventStreamTests
{
    // The first run asks for a safety approval; the approved run goes on and ends paused.
    private sealed class Orchestrator : IAgentOrchestrator
    {
        public async Task<AgentResponse> RunAsync(AgentRequest request, Func<AgentStreamEvent, Task>? onStream = null, CancellationToken cancellationToken = default)
        {
            var approved = request.SafetyApproval?.HighRiskApproved == true;
            await onStream!(new AgentStreamEvent { Type = "status", CurrentStep = approved ? "writing" : "reading" });
            return new AgentResponse { Type = "modify", Status = approved ? "Paused" : "ApprovalRequired", ApprovalId = "a1" };
        }
    }

    [Fact]
    public async Task The_stream_stays_open_while_the_task_waits_for_approval_and_ends_with_the_final_event_of_a_paused_run()
    {
        var services = new ServiceCollection().AddScoped<IAgentOrchestrator, Orchestrator>().BuildServiceProvider();
        var runner = new AgentBackgroundTaskRunner(services.GetRequiredService<IServiceScopeFactory>(), new AgentInterjectionQueue(), NullLogger<AgentBackgroundTaskRunner>.Instance);
        await runner.StartAsync(CancellationToken.None);
        var taskId = runner.Enqueue(new AgentBackgroundTaskRequest { AgentRequest = new AgentRequest { Input = "In calc.py make add subtract" } }).TaskId;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var events = Task.Run(async () =>
        {
            var seen = new List<AgentStreamEvent>();
            await foreach (var item in runner.StreamEventsAsync(taskId, timeout.Token)) seen.Add(item);
            return seen;
        });

        // Polls every 10 ms, at most 500 times, until the task reports approvalRequired.
        for (var wait = 0; runner.GetState(taskId)!.Status != "approvalRequired" && wait < 500; wait++) await Task.Delay(10);
        // Had the stream already ended, events would have won this race against a 300 ms delay.
        Assert.NotSame(events, await Task.WhenAny(events, Task.Delay(300)));
        Assert.True(runner.TryApprove(taskId, "a1", out _, out var reason), reason);

        var seen = await events;
        // The third event has no step; it is the final event the runner adds after the approved
        // run.
        Assert.Equal(["reading", "writing", null], seen.Select(item => item.CurrentStep));
        // A Paused run ends the stream with type "error" and task status "paused".
        Assert.Equal(("error", "paused"), (seen[^1].Type, seen[^1].TaskStatus));
    }
}
