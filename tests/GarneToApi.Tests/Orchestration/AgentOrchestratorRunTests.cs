/*
 * Runs the agent orchestrator end to end with real parsing, prompt, executor, diff and validation
 * parts. The model answers from a fixed script, and collaborators the run should not reach throw
 * if called. The tests cover a question answered in one model call and an edit held as a patch
 * until approval through the background task runner. They also cover a planned edit handed to a
 * batch executor that meets a cancel, a policy veto before any model call, and retry and failure
 * handling. Each edit test gets its own temporary workspace holding a Calc.cs whose Sum subtracts.
 */
using System.Reflection;
using System.Text.Json;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;
using GarneTo.Api.Core.Agent.Interjection;
using GarneTo.Api.Core.Agent.Patching.Engine;
using GarneTo.Api.Core.Agent.Patching.Engine.Batching;
using GarneTo.Api.Core.Agent.Patching.Planning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.Orchestration;

public class AgentOrchestratorRunTests
{
    // The model stand-in: each call takes the next reply; a null reply throws.
    private sealed class ScriptedProvider(params string?[] replies) : ILLMProvider, ILLMProviderFactory
    {
        /// <summary>
        /// Counts every call, including ones that throw, so tests can assert how often the model
        /// was asked.
        /// </summary>
        public int Calls { get; private set; }

        /// <summary>
        /// Returns itself for local and remote alike, so every provider the orchestrator asks for
        /// shares one script and one count.
        /// </summary>
        public ILLMProvider Create(bool useLocal) => this;

        public Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
        {
            // The index is clamped to the last reply, so once the script runs out that reply
            // repeats: with one reply, calls 1, 2 and 3 all get it. A null entry throws instead.
            var reply = replies[Math.Min(Calls++, replies.Length - 1)]
                ?? throw new InvalidOperationException("provider down");
            // Clone gives an element that does not depend on the parsed document staying alive.
            return Task.FromResult(new LlmProviderResponse(JsonDocument.Parse(reply).RootElement.Clone(), reply, 10, 8, 2, "complete"));
        }

        /// <summary>
        /// Streaming throws, so a run that tries to stream fails instead of passing.
        /// </summary>
        public IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Turns the objective into a single user message. A retry gets the same prompt, so only the
    /// scripted reply decides the outcome.
    /// </summary>
    internal sealed class PlainPromptResolver : IPromptResolver
    {
        public StructuredPrompt Resolve(AgentIntent intent, TaskType taskType) => new()
        {
            TaskType = taskType,
            Messages = [new PromptMessage { Role = "user", Content = intent.Objective }]
        };

        public StructuredPrompt CreateRetryPrompt(AgentIntent intent, TaskType taskType, StructuredPrompt originalPrompt, ExecutionEnvelope failedExecution, ValidationReport report)
            => Resolve(intent, taskType);
    }

    /// <summary>
    /// Reports a snapshot holding only the workspace root; refreshing does nothing.
    /// </summary>
    internal sealed class WorkspaceIndex(string root) : GarneTo.Api.Core.Repository.IRepositoryIndexService
    {
        public GarneTo.Api.Contracts.Models.RepositoryIndexSnapshot GetSnapshot() => new() { RootPath = root };

        public Task RefreshAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Reports an empty review summary for every request.
    /// </summary>
    internal sealed class NoRisks : ICodeReviewRiskAnalysisService
    {
        public GarneTo.Api.Contracts.Models.CodeReviewSummary Analyze(CodeReviewRequest request) => new();
    }

    // Collaborators a run of these shapes never calls.
    public class Unused : DispatchProxy
    {
        /// <summary>
        /// Builds a proxy for the interface whose every member throws NotSupportedException with
        /// the method name, so a run that reaches an unexpected collaborator fails and names it.
        /// </summary>
        public static T Of<T>() where T : class => Create<T, Unused>();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
            => throw new NotSupportedException(targetMethod?.Name);
    }

    // The change planner stand-in: one operation for the model on the requested file.
    private sealed class OneOperationPlanner : IChangePlanner
    {
        /// <summary>
        /// Always succeeds with one operation on the intent's target path, marked as needing the
        /// model.
        /// </summary>
        public Task<ChangePlanResult> BuildPlanAsync(PatchIntent intent, CancellationToken cancellationToken) => Task.FromResult(new ChangePlanResult
        {
            Success = true,
            Plan = new ChangePlan { TargetPath = intent.TargetPath, Operations = [new ChangePlanOperation { Description = "make Sum add", TargetPath = intent.TargetPath, RequiresLlm = true }] }
        });
    }

    // Keeps the intent it is handed, then meets the user's cancel while it runs.
    private sealed class CancelledBatchExecutor(CancellationTokenSource cancel) : IPatchBatchExecutor
    {
        public PatchIntent? Received { get; private set; }

        /// <summary>
        /// Records the intent, cancels the caller's source, then checks its own token. If that
        /// token does not observe the cancel, the last line throws a different exception type and
        /// the test fails.
        /// </summary>
        public Task<PatchBatchExecutionResult> ExecuteAsync(PatchIntent baseIntent, ChangePlan changePlan, CancellationToken cancellationToken, Func<AgentStreamEvent, Task>? onStream = null)
        {
            Received = baseIntent;
            cancel.Cancel();
            cancellationToken.ThrowIfCancellationRequested();
            throw new InvalidOperationException("not cancelled");
        }
    }

    /// <summary>
    /// Builds the orchestrator. The root defaults to empty for runs that never read files, and
    /// changePlanner and patchBatchExecutor stay null unless a test supplies them.
    /// </summary>
    private static AgentOrchestrator Orchestrator(ScriptedProvider provider, string root = "", IChangePlanner? changePlanner = null, IPatchBatchExecutor? patchBatchExecutor = null) => new(
        new IntentParser(),
        new TaskTypeResolver(),
        Unused.Of<IAgentScopeResolutionService>(),
        new AgentExecutionStateService(),
        Unused.Of<GarneTo.Api.Core.Repository.IFileDiscoveryService>(),
        Unused.Of<IPlanGenerator>(),
        Unused.Of<IPlanExecutor>(),
        new PlainPromptResolver(),
        new Executor(
            provider,
            new ModifyResponseSanitizer(),
            new DiffService(
                new AnchorModificationEngine(new MethodCatalogService()),
                new EditScopeValidator(Options.Create(new EditScopeValidationOptions())),
                new MethodCatalogService(),
                new WorkspaceIndex(root),
                NullLogger<DiffService>.Instance),
            NullPatchQualityScoringEngine.Instance,
            NullLogger<Executor>.Instance),
        new Validator(NullLogger<Validator>.Instance),
        new NoRisks(),
        Unused.Of<IScopedAutonomousWorkflowEngine>(),
        Unused.Of<IValidationLoopService>(),
        Unused.Of<ITestRunner>(),
        NullLogger<AgentOrchestrator>.Instance,
        policyControlService: new AgentPolicyControlService(Options.Create(new AgentPolicyControlOptions()), NullLogger<AgentPolicyControlService>.Instance),
        changePlanner: changePlanner,
        patchBatchExecutor: patchBatchExecutor);

    /// <summary>
    /// Creates a fresh temporary folder with Calc.cs, whose Sum returns a - b, the bug the edit
    /// tests ask to fix.
    /// </summary>
    internal static string Workspace()
    {
        var root = Path.Combine(Path.GetTempPath(), "orchA-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "Calc.cs"), "public static class Calc\n{\n    public static int Sum(int a, int b) => a - b;\n}\n");
        return root;
    }

    [Fact]
    public async Task A_question_is_answered_from_the_model_reply()
    {
        // The reply is a JSON object with a content field, the shape the question path reads.
        var provider = new ScriptedProvider("""{"content":"Sum returns a minus b, so it subtracts."}""");
        var root = Workspace();

        var response = await Orchestrator(provider).RunAsync(new AgentRequest
        {
            Input = "What does Sum in Calc.cs return?",
            Context = new() { WorkspaceRoot = root }
        });

        Assert.Equal("generate", response.Type);
        Assert.Contains("subtracts", response.Content);
        Assert.NotNull(response.TaskId);
        // One call means the reply was accepted on the first try.
        Assert.Equal(1, provider.Calls);
    }

    [Fact]
    public async Task An_edit_waits_for_approval_as_a_patch_and_the_approval_writes_it()
    {
        // The reply is one search-and-replace edit on Calc.cs; its search text matches the Sum
        // line written by Workspace exactly.
        var provider = new ScriptedProvider("""{"edits":[{"targetPath":"Calc.cs","search":"    public static int Sum(int a, int b) => a - b;","replace":"    public static int Sum(int a, int b) => a + b;"}]}""");
        var root = Workspace();
        // The orchestrator is registered per scope through a factory, so the runner's scope
        // factory builds one with this script and root.
        var services = new ServiceCollection()
            .AddScoped<IAgentOrchestrator>(_ => Orchestrator(provider, root))
            .AddScoped<IPatchApplicationEngine, PatchApplicationEngine>()
            .BuildServiceProvider();
        var runner = new AgentBackgroundTaskRunner(services.GetRequiredService<IServiceScopeFactory>(), new AgentInterjectionQueue(), NullLogger<AgentBackgroundTaskRunner>.Instance);
        // Starts the runner so it picks up the task enqueued next.
        await runner.StartAsync(CancellationToken.None);
        var queued = runner.Enqueue(new AgentBackgroundTaskRequest
        {
            SessionId = "s1",
            AgentRequest = new AgentRequest
            {
                Input = "Fix Sum in Calc.cs so it adds instead of subtracting",
                TaskType = TaskType.Modify,
                TargetPath = "Calc.cs",
                Context = new() { WorkspaceRoot = root }
            }
        });
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Drains the task's event stream on another task, until the run ends or the 20-second
        // timeout fires.
        var events = Task.Run(async () => { await foreach (var _ in runner.StreamEventsAsync(queued.TaskId, timeout.Token)) { } });
        // Polls every 10 ms for up to 2000 rounds, about 20 seconds, until the task waits for
        // approval.
        for (var wait = 0; runner.GetState(queued.TaskId)!.Status != "approvalRequired" && wait < 2000; wait++) await Task.Delay(10);

        var waiting = runner.GetState(queued.TaskId)!;
        Assert.Equal("approvalRequired", waiting.Status);
        // While approval is pending the file still holds a - b, so the patch has not been written
        // yet.
        Assert.Contains("a - b", File.ReadAllText(Path.Combine(root, "Calc.cs")));
        // Passes the refusal reason as the failure message, so a failed approval says why.
        Assert.True(runner.TryApprove(queued.TaskId, waiting.Response!.ApprovalId, out var approved, out var reason), reason);
        Assert.Equal("completed", approved!.Status);
        await events;
        // After approval and the end of the stream, the patch is on disk.
        Assert.Contains("a + b", File.ReadAllText(Path.Combine(root, "Calc.cs")));
    }

    [Fact]
    public async Task A_planned_edit_hands_the_batch_executor_the_request_operation_and_a_cancel_while_it_runs_stops_the_run()
    {
        // The scripted reply goes unused; the assertion below expects no model call on this path.
        var provider = new ScriptedProvider("""{"edits":[{"targetPath":"Calc.cs","search":"    public static int Sum(int a, int b) => a - b;","replace":"    public static int Sum(int a, int b) => a + b;"}]}""");
        using var cancel = new CancellationTokenSource();
        var executor = new CancelledBatchExecutor(cancel);
        var root = Workspace();

        var response = await Orchestrator(provider, root, new OneOperationPlanner(), executor).RunAsync(new AgentRequest
        {
            Input = "Fix Sum in Calc.cs so it adds instead of subtracting",
            TaskType = TaskType.Modify,
            TargetPath = "Calc.cs",
            PreClassifiedIntent = new() { ModelChangeOperation = "ModifyMethodBody" },
            Context = new() { WorkspaceRoot = root }
        }, cancellationToken: cancel.Token);

        Assert.Equal("ModifyMethodBody", executor.Received?.ModelChangeOperation);
        Assert.Equal(0, provider.Calls);
        // The cancel raised inside the executor ends the run as a failure recorded with
        // OperationCanceledException, not as a thrown exception.
        Assert.Equal(typeof(OperationCanceledException).FullName, response.FailureExceptionType);
    }

    [Fact]
    public async Task A_run_aimed_at_a_restricted_path_is_vetoed_before_the_model_is_asked()
    {
        // Any model call would throw, so the zero count below shows the veto came first.
        var provider = new ScriptedProvider((string?)null);

        var response = await Orchestrator(provider).RunAsync(new AgentRequest
        {
            Input = "Put the api key into .env",
            TargetPath = ".env",
            Context = new() { WorkspaceRoot = Workspace() }
        });

        // A run that targets .env must fail with PolicyDenied.
        Assert.Equal("Failed", response.Status);
        Assert.Equal("PolicyDenied", response.FailureType);
        Assert.Equal(0, provider.Calls);
    }

    [Fact]
    public async Task Unusable_replies_are_retried_then_the_run_fails_and_a_throwing_model_fails_the_run_without_throwing()
    {
        // An empty content reply is unusable, and it repeats on every call.
        var unusable = new ScriptedProvider("""{"content":""}""");
        var retried = await Orchestrator(unusable).RunAsync(new AgentRequest { Input = "What does Sum do?" });
        Assert.Equal("error", retried.Type);
        // Three calls are the first attempt and two retries with the same empty reply; after them
        // the run reports an error.
        Assert.Equal(3, unusable.Calls);

        // A throwing provider must give a failed response attributed to the entry guard instead of
        // an exception that escapes.
        var down = await Orchestrator(new ScriptedProvider((string?)null)).RunAsync(new AgentRequest { Input = "What does Sum do?" });
        Assert.Equal("Failed", down.Status);
        Assert.Equal("OrchestratorEntryGuard", down.FailureStage);
    }
}
