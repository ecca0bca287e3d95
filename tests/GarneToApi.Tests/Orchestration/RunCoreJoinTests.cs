/*
 * Builds a real AgentOrchestrator around an Executor and DiffService for a given workspace, with
 * the model replaced by a recording provider. Context assembly is reduced to a 4,000-token budget,
 * and validation and tests always pass. Other test classes reuse the provider and the Orchestrator
 * helper. The tests here cover two things. A follow-up turn in the same session sees the earlier
 * turn through a SQLite conversation log. An edit is written or held depending on the execution
 * mode and the saved approval settings.
 */
using System.Text.Json;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Persistence;
using GarneTo.Api.Core.Agent.Session;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;
using GarneTo.Api.Infrastructure.Persistence;
using static GarneToApi.Tests.Orchestration.AgentOrchestratorRunTests;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.Orchestration;

public class RunCoreJoinTests
{
    // The model stand-in: answers by what the last message asks, and keeps every request it saw.
    internal sealed class RecordingProvider(Func<string, string> reply) : ILLMProvider, ILLMProviderFactory
    {
        /// <summary>
        /// Serialized request bodies in call order; tests index into this list or search it.
        /// </summary>
        public List<string> Seen { get; } = [];

        /// <summary>
        /// The same instance is returned whatever useLocal is, so the factory and the provider
        /// share one Seen list.
        /// </summary>
        public ILLMProvider Create(bool useLocal) => this;

        public Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
        {
            // The reply function receives the whole serialized request, so a test's substring
            // match can hit text anywhere in that request.
            var body = JsonSerializer.Serialize(request);
            Seen.Add(body);
            var text = reply(body);
            // The reply text must be valid JSON or JsonDocument.Parse throws. Clone gives a root
            // element that does not depend on the parsed document.
            return Task.FromResult(new LlmProviderResponse(JsonDocument.Parse(text).RootElement.Clone(), text, 10, 8, 2, "complete"));
        }

        /// <summary>
        /// Only the non-streaming call is supported, so any path that streams from the model fails
        /// the test.
        /// </summary>
        public IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Supplies no context beyond a conversation budget of 4,000 tokens.
    /// </summary>
    private sealed class BudgetOnly : IContextAssembler
    {
        public Task<AssembledContext> AssembleAsync(AgentRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult(new AssembledContext { ConversationBudgetTokens = 4000 });
    }

    /// <summary>
    /// Reports success for both validation and tests, whatever files changed.
    /// </summary>
    private sealed class Passing : IValidationLoopService, ITestRunner
    {
        public Task<ValidationSummary> ValidateAsync(IReadOnlyList<string> changedFiles, CancellationToken cancellationToken = default) => Task.FromResult(new ValidationSummary { Success = true });

        public Task<TestSummary> RunAsync(IReadOnlyList<string> changedFiles, CancellationToken cancellationToken = default) => Task.FromResult(new TestSummary { Success = true });
    }

    /// <summary>
    /// Optional collaborators stay null unless a test passes them in. Without a log there is also
    /// no ConversationContextAssembler.
    /// </summary>
    internal static AgentOrchestrator Orchestrator(RecordingProvider provider, string root, IConversationLog? log = null, IExecutionModePolicyEngine? policy = null, IApprovalSettingsStore? settings = null, GarneTo.Api.Core.Agent.Checkpoints.ICheckpointManager? checkpoints = null, ICanonicalIntentClassifier? classifier = null)
    {
        // One executor is shared by the PlanExecutor and the orchestrator, so plan steps and
        // single edits go through the same DiffService over this workspace.
        var executor = new Executor(
            provider,
            new ModifyResponseSanitizer(),
            new DiffService(
                new AnchorModificationEngine(new MethodCatalogService()),
                new EditScopeValidator(Options.Create(new EditScopeValidationOptions())),
                new MethodCatalogService(),
                new WorkspaceIndex(root),
                NullLogger<DiffService>.Instance),
            NullPatchQualityScoringEngine.Instance,
            NullLogger<Executor>.Instance);
        return new(
            new IntentParser(),
            new TaskTypeResolver(),
            AgentOrchestratorRunTests.Unused.Of<IAgentScopeResolutionService>(),
            new AgentExecutionStateService(),
            AgentOrchestratorRunTests.Unused.Of<GarneTo.Api.Core.Repository.IFileDiscoveryService>(),
            AgentOrchestratorRunTests.Unused.Of<IPlanGenerator>(),
            new PlanExecutor(new AgentOrchestratorRunTests.PlainPromptResolver(), executor, NullLogger<PlanExecutor>.Instance),
            new AgentOrchestratorRunTests.PlainPromptResolver(),
            executor,
            new Validator(NullLogger<Validator>.Instance),
            new NoRisks(),
            AgentOrchestratorRunTests.Unused.Of<IScopedAutonomousWorkflowEngine>(),
            new Passing(),
            new Passing(),
            NullLogger<AgentOrchestrator>.Instance,
            executionModePolicyEngine: policy,
            policyControlService: new AgentPolicyControlService(Options.Create(new AgentPolicyControlOptions()), NullLogger<AgentPolicyControlService>.Instance),
            canonicalIntentClassifier: classifier,
            contextAssembler: new BudgetOnly(),
            conversationContextAssembler: log is null ? null : new ConversationContextAssembler(log),
            conversationLog: log,
            approvalSettings: settings,
            checkpointManager: checkpoints);
    }

    [Fact]
    public async Task A_follow_up_turn_reaches_the_model_with_the_conversation_so_far_and_both_turns_join_the_log()
    {
        var root = Workspace();
        // The log file lives in the workspace and is shared by both orchestrators below. It is the
        // only place the second turn can learn about the first.
        var log = new SqliteConversationLog($"Data Source={Path.Combine(root, "log.db")};Pooling=False");
        var provider = new RecordingProvider(body => body.Contains("what did I ask", StringComparison.OrdinalIgnoreCase)
            ? """{"content":"You asked what Sum returns."}"""
            : """{"content":"Sum subtracts."}""");

        await Orchestrator(provider, root, log).RunAsync(new AgentRequest { Input = "What does Sum in Calc.cs return?", SessionId = "c1", Context = new() { WorkspaceRoot = root } });
        // A new orchestrator handles the second turn, so any memory of the first turn has to come
        // from the log under session c1.
        var second = await Orchestrator(provider, root, log).RunAsync(new AgentRequest { Input = "And what did I ask before?", SessionId = "c1", Context = new() { WorkspaceRoot = root } });

        Assert.Equal("You asked what Sum returns.", second.Content);
        // The last request sent to the model carries the first answer, which shows that the
        // history reached the model.
        Assert.Contains("Sum subtracts.", provider.Seen[^1]);
        // The key comes from the same session id and root that the requests carried. The ! is
        // there because Resolve can return null.
        var key = new SessionContextKeyResolver().Resolve("c1", root)!;
        // Both turns are logged as user and assistant entries, in the order they happened.
        Assert.Equal(
            [(ConversationEntryKind.UserMessage, "What does Sum in Calc.cs return?"), (ConversationEntryKind.AssistantMessage, "Sum subtracts."),
             (ConversationEntryKind.UserMessage, "And what did I ask before?"), (ConversationEntryKind.AssistantMessage, "You asked what Sum returns.")],
            log.Read(key).Select(entry => (entry.Kind, entry.Content)));
    }

    [Fact]
    public async Task An_edit_is_written_when_its_execution_mode_and_the_approval_settings_allow_it_and_held_for_approval_otherwise()
    {
        var edit = """{"edits":[{"targetPath":"Calc.cs","search":"    public static int Sum(int a, int b) => a - b;","replace":"    public static int Sum(int a, int b) => a + b;"}]}""";
        var policy = new ExecutionModePolicyEngine(Options.Create(new ExecutionModePolicyOptions()), NullLogger<ExecutionModePolicyEngine>.Instance);
        // Passing a null mode leaves the decision to the policy engine and whatever approval
        // settings it is given.
        AgentRequest Request(string root, ExecutionPolicyMode? mode) => new()
        {
            Input = "Change Sum in Calc.cs so it adds instead of subtracting", TaskType = TaskType.Modify, TargetPath = "Calc.cs",
            ExecutionMode = mode, Context = new() { WorkspaceRoot = root }
        };

        var held = Workspace();
        // RequireApproval holds the edit, so the file keeps "a - b".
        var waiting = await Orchestrator(new RecordingProvider(_ => edit), held, policy: policy).RunAsync(Request(held, ExecutionPolicyMode.RequireApproval));
        Assert.Equal("ApprovalRequired", waiting.Status);
        Assert.Contains("a - b", File.ReadAllText(Path.Combine(held, "Calc.cs")));

        // Nothing has been saved to this store yet, so with a null mode the edit is still held.
        var settings = new FileApprovalSettingsStore(Path.Combine(held, "approval-settings.json"));
        var asked = Workspace();
        Assert.Equal("ApprovalRequired", (await Orchestrator(new RecordingProvider(_ => edit), asked, policy: policy, settings: settings).RunAsync(Request(asked, null))).Status);

        // After EditFiles is saved to the same store, the edit is written to a fresh workspace. No
        // patch is left pending, and Calc.cs is listed as changed.
        settings.Save(null, 1, new ApprovalSettings { EditFiles = true });
        var applied = Workspace();
        var done = await Orchestrator(new RecordingProvider(_ => edit), applied, policy: policy, settings: settings).RunAsync(Request(applied, null));
        Assert.Equal("Completed", done.Status);
        Assert.Empty(done.PendingApprovalPatches);
        Assert.Equal(["Calc.cs"], done.ChangedFiles);
        Assert.Contains("a + b", File.ReadAllText(Path.Combine(applied, "Calc.cs")));
    }
}
