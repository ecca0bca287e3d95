/*
 * Drives one interjection from end to end. A background run for "document calc.py" is started, a
 * question is sent to it with TryInterject, and the run's own orchestrator call drains the
 * question through RunInterjectionCoordinator once the test releases it. The scripted model reply
 * classifies the question as a read-only next task on calc.py, so it lands in the conversation
 * queue and is answered by a ReadOnly-mode orchestrator call while the owner's run is still going.
 * The test then acknowledges the answer for the "cli" surface through WorkerTaskQueueController
 * and checks what the queue recorded.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Controllers.Worker;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Interjection;
using GarneTo.Api.Core.Agent.Modes;
using GarneToApi.Tests.WorkerRuns;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static GarneToApi.Tests.Orchestration.RunCoreJoinTests;

namespace GarneToApi.Tests.State;

/// <summary>A read-only question sent to a running task: queued by the drain, run beside the task, its answer received.</summary>
public class IndependentReadTests
{
    // The agent's run: the owner's run drains its interjections at a safe point; a read-only run answers.
    private sealed class Orchestrator(Func<AgentRequest, Func<AgentStreamEvent, Task>?, Task<AgentResponse>> run) : IAgentOrchestrator
    {
        /// <summary>
        /// Hands every request and its stream callback to the function the test supplies.
        /// </summary>
        public Task<AgentResponse> RunAsync(AgentRequest request, Func<AgentStreamEvent, Task>? emitAsync = null, CancellationToken cancellationToken = default) =>
            run(request, emitAsync);
    }

    [Fact]
    public async Task A_read_only_question_interjected_into_a_run_is_answered_beside_it_and_acknowledged_by_its_receipt()
    {
        var root = Directory.CreateTempSubdirectory("queuereads-").FullName;
        var queue = new ConversationTaskQueue();
        var keys = new SessionContextKeyResolver();
        var interjections = new AgentInterjectionQueue();
        // Every model call gets this same reply: a next task with confidence 0.9, an
        // acknowledgement, and calc.py as the only readable path.
        var model = new RecordingProvider(_ => """{"kind":"nextTask","confidence":0.9,"acknowledgement":"I will look it up beside this task.","readOnlyPaths":["calc.py"]}""");
        var coordinator = new RunInterjectionCoordinator(interjections, new InterjectionClassifier(model, NullLogger<InterjectionClassifier>.Instance), model, NullLogger<RunInterjectionCoordinator>.Instance, queue);
        // Holds the owner's run until the question has been interjected, so that the drain has
        // something to find.
        var interjected = new TaskCompletionSource();
        var services = new ServiceCollection().AddScoped<IIndependentQueuedReadExecutor, IndependentQueuedReadExecutor>()
            .AddScoped<IAgentOrchestrator>(_ => new Orchestrator(async (request, stream) =>
            {
                // A read-only run answers at once; any other run waits for the interjection,
                // drains at its safe point, and then completes.
                if (request.Mode == AgentExecutionModes.ReadOnly) return new AgentResponse { Type = "generate", Status = "Completed", Content = "mul returns a * b." };
                await interjected.Task;
                // Draining here is the owner's safe point: the coordinator classifies what was
                // interjected and, with the reply above, puts the question in the conversation
                // queue.
                await coordinator.DrainAsync(request.OwnerTaskId!, request.Input, false, null, stream, CancellationToken.None);
                return new AgentResponse { Type = "generate", Status = "Completed", Content = "calc.py is documented." };
            })).BuildServiceProvider();
        // The runner is given the same queue and key resolver that the test reads from below.
        var runner = new AgentBackgroundTaskRunner(services.GetRequiredService<IServiceScopeFactory>(), interjections, NullLogger<AgentBackgroundTaskRunner>.Instance,
            conversationQueue: queue, contextKeys: keys);
        await runner.StartAsync(CancellationToken.None);
        var taskId = runner.Enqueue(new AgentBackgroundTaskRequest
        {
            AgentRequest = new AgentRequest { Input = "document calc.py", SessionId = "conv-1", Context = new() { WorkspaceRoot = root } }
        }).TaskId;

        // The reason from TryInterject is used as the assertion message, so a refusal shows why it
        // happened.
        Assert.True(runner.TryInterject(taskId, "what does mul in calc.py return?", out _, out var reason), reason);
        interjected.SetResult();
        // The queue key is derived from the conversation id and the workspace root, the same pair
        // that the receipt request carries.
        var key = keys.Resolve("conv-1", root);
        // Polls until the queue holds exactly one item and that item is done, which means the read
        // has been answered.
        await WorkerFixture.Until(() => Task.FromResult(queue.List(key) is [{ State: "done" }]));
        var receipt = new WorkerTaskQueueController(queue, keys).Receipt(queue.List(key)[0].Id, new TaskQueueReceiptRequest("conv-1", root, "cli"));

        // The receipt returns OkResult and records "cli" as the surface the answer was delivered
        // to.
        Assert.IsType<OkResult>(receipt);
        var read = queue.List(key).Single();
        Assert.Equal(("what does mul in calc.py return?", "mul returns a * b.", "cli"), (read.Text, read.Completion!.Answer, read.Completion.DeliveredTo.Single()));
    }
}
