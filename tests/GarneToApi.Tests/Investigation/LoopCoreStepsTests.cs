/*
 * Runs the investigation loop against a scripted model inside a temporary workspace that holds
 * four one-line C# files. A fresh service provider is built for each run, and the model's replies
 * are consumed in order. Four behaviours are checked. A bug investigation that keeps reading files
 * is nudged to name its candidates. A vague objective ends in a clarification that lists the files
 * read. A tiny context window forces compression, and the archive is then fetched back through the
 * worker's HTTP endpoint. A shell command proposed by the model actually runs in the workspace.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Compression;
using GarneTo.Api.Core.Agent.Memory;
using GarneTo.Api.Core.Agent.Timeline;
using GarneTo.Api.Core.Agent.Tools;
using GarneTo.Api.Core.Agent.Tools.Shell;
using GarneTo.Api.Core.Repository;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.Persistence;
using GarneToApi.Tests.Orchestration;
using GarneToApi.Tests.Tools;
using GarneToApi.Tests.WorkerRuns;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static GarneToApi.Tests.Orchestration.AgentOrchestratorRunTests;

namespace GarneToApi.Tests.Investigation;

/// <summary>The investigation loop as Program.cs registers it, run on a scripted model.</summary>
public sealed class LoopCoreStepsTests(WorkerFixture worker) : IClassFixture<WorkerFixture>, IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so every test starts with its own
    /// copy of these four files, and Dispose removes them.
    /// </summary>
    private readonly TempWorkspace _workspace = new(
        ("a.cs", "class A { int Total; }\n"), ("b.cs", "class B { }\n"), ("c.cs", "class C { }\n"), ("d.cs", "class D { }\n"));

    public void Dispose() => _workspace.Dispose();

    /// <summary>
    /// The triple-dollar raw string keeps single and double braces literal and interpolates only
    /// {{{path}}}. For example, Read("a.cs") gives
    /// {"action":"tool_call","tool":"read_file","arguments":{"path":"a.cs"}}.
    /// </summary>
    private static string Read(string path) => $$$"""{"action":"tool_call","tool":"read_file","arguments":{"path":"{{{path}}}"}}""";

    /// <summary>
    /// A reply that ends the loop with the answer "done", which tests compare against FinalContent.
    /// </summary>
    private const string Final = """{"action":"final","kind":"direct_answer","content":"done"}""";

    /// <summary>The model answers with the scripted replies in turn, repeating the last.</summary>
    private static RunCoreJoinTests.RecordingProvider Model(params string[] replies)
    {
        // The closure's counter advances on every call, and Math.Min clamps it to the last index.
        // With five replies, calls 0 to 4 get each reply in turn, and call 5 or any later call
        // gets the fifth reply again.
        var next = 0;
        return new RunCoreJoinTests.RecordingProvider(_ => replies[Math.Min(next++, replies.Length - 1)]);
    }

    /// <summary>
    /// The default window of 1,000,000 tokens keeps compression from starting unless a test lowers
    /// it. An empty archives argument puts compression archives under the workspace's .data folder.
    /// </summary>
    private async Task<LlmInvestigationResult> Investigate(
        RunCoreJoinTests.RecordingProvider model, string objective, InvestigationIntent intent = InvestigationIntent.RepositoryDiscovery,
        int contextWindowTokens = 1_000_000, string archives = "")
    {
        var data = Path.Combine(_workspace.Root, ".data");
        var approvals = new FileApprovalSettingsStore(Path.Combine(data, "approval-settings.json"));
        // The command test relies on AllCommands being saved here, so that the ActionGate resolved
        // below lets the model's command run.
        approvals.Save(null, 1, new ApprovalSettings { AllCommands = true });
        // Both `await using` declarations dispose the provider and scope only after
        // InvestigateAsync has returned its result.
        await using var services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<ILLMProviderFactory>(model)
            .AddSingleton<IRepositoryIndexService>(new WorkspaceIndex(_workspace.Root))
            .AddSingleton<IAgentPolicyControlService, AgentPolicyControlService>()
            .AddSingleton<IAgentAuditTrailService, AgentAuditTrailService>()
            .AddSingleton<IAgentTimelineService, AgentTimelineService>()
            .AddSingleton<IAgentMemoryService, AgentMemoryService>()
            .AddSingleton<IApprovalSettingsStore>(approvals)
            .AddSingleton<ISessionGrantStore, SessionGrantStore>()
            .AddSingleton<PendingActionDecisions>()
            .AddSingleton<SurfaceLeaseRegistry>()
            .AddScoped<IActionGate, ActionGate>()
            .AddSingleton<IAgentTool, RunPowerShellCommandTool>()
            .AddSingleton<ToolExecutionService>()
            .Configure<DeepSeekOptions>(options => options.DefaultContextWindowTokens = contextWindowTokens)
            .AddSingleton<IModelTokenLimitResolver, ModelTokenLimitResolver>()
            .AddSingleton<ICompressionArchiveStore>(_ => new FileCompressionArchiveStore(
                archives.Length > 0 ? archives : Path.Combine(data, "archives"), NullLogger<FileCompressionArchiveStore>.Instance))
            .AddSingleton<IInvestigationDistillationService, InvestigationDistillationService>()
            .AddSingleton<ICompressionCheckpointBuilder, CompressionCheckpointBuilder>()
            .AddSingleton<IContextCompressionCoordinator, ContextCompressionCoordinator>()
            .AddScoped<ILlmInvestigationLoop, LlmInvestigationLoop>()
            .BuildServiceProvider();
        // The loop and the ActionGate are registered as scoped, so they are resolved inside a
        // scope that lives until the investigation completes.
        await using var scope = services.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<ILlmInvestigationLoop>().InvestigateAsync(new LlmInvestigationRequest
        {
            TaskId = "t-" + Guid.NewGuid().ToString("N"),
            WorkspaceRoot = _workspace.Root,
            Objective = objective,
            InvestigationIntent = intent,
        });
    }

    [Fact]
    public async Task A_defect_investigation_reading_without_a_candidates_list_is_steered_to_name_them()
    {
        // Four reads followed by a final answer. Seen[i] is the serialized request of the i-th
        // model call, counted from zero.
        var model = Model(Read("a.cs"), Read("b.cs"), Read("c.cs"), Read("d.cs"), Final);

        var result = await Investigate(model, "The order total is wrong for an order with two items", InvestigationIntent.BugInvestigation);

        Assert.Equal("done", result.FinalContent);
        // The nudge is absent from the request sent after three reads (index 3) and present in the
        // one sent after four reads (index 4). This pins down when a bug investigation with no
        // candidates list gets steered.
        Assert.DoesNotContain("without ever carrying a", model.Seen[3]);
        Assert.Contains("without ever carrying a", model.Seen[4]);
    }

    [Fact]
    public async Task An_underspecified_objective_ends_in_the_loops_clarification_question()
    {
        var model = Model(Read("a.cs"), Read("b.cs"), Read("c.cs"), Read("d.cs"), Final);

        // The default intent, RepositoryDiscovery, applies here.
        var result = await Investigate(model, "this is broken please fix it");

        Assert.Equal(InvestigationLifecycleStatus.ClarificationRequired, result.LifecycleStatus);
        Assert.StartsWith("I could not pin down what to change from \"this is broken please fix it\"", result.ClarificationMessage);
        Assert.Contains("- c.cs", result.ClarificationMessage);
        // Only four model calls are made, so the loop returns its own clarification after the
        // fourth read and never asks for the scripted final reply.
        Assert.Equal(4, model.Seen.Count);
    }

    [Fact]
    public async Task A_long_investigation_compresses_its_evidence_and_the_worker_returns_the_archive()
    {
        // Each line is 53 characters including the newline, so 200 of them make about 10,600
        // characters. One read of that file is enough to overflow the 2,000-token window passed
        // below.
        _workspace.Write("big.cs", string.Concat(Enumerable.Repeat("// the total is summed over every item of the order\n", 200)));
        // Archives go into the shared worker fixture's data folder so the worker can serve them.
        // Earlier tests may already have left files there, so the files present now are recorded
        // and excluded when the new archive is picked out.
        var archives = Path.Combine(worker.Data, "compression_archives");
        var before = Directory.Exists(archives) ? Directory.GetFiles(archives) : [];

        var result = await Investigate(Model(Read("big.cs"), Final), "How is the order total summed?",
            contextWindowTokens: 2_000, archives: archives);

        Assert.True(result.WasCompacted);
        var archive = Assert.Single(Directory.GetFiles(archives).Except(before));
        // The archive id is the file name without its extension. The worker answers with JSON
        // whose first observation holds the text read from big.cs.
        var (status, body) = await worker.Send(HttpMethod.Get, "api/agent/compression-archive/" + Path.GetFileNameWithoutExtension(archive));
        Assert.Equal(200, status);
        Assert.Contains("summed over every item", body.GetProperty("observations")[0].GetString());
    }

    [Fact]
    public async Task A_command_the_loop_runs_goes_through_the_gate_and_the_guarded_execution()
    {
        // The command writes made.txt into the workspace. The file existing afterwards shows that
        // the command passed the gate and really ran, rather than only being recorded.
        var model = Model("""{"action":"tool_call","tool":"powershell_command","arguments":{"command":"echo made > made.txt","requires_approval":true}}""", Final);

        var result = await Investigate(model, "Create made.txt by running a command");

        Assert.True(File.Exists(_workspace.FullPath("made.txt")));
        // Exactly one runtime observation is expected, and it carries the command text unchanged.
        Assert.Equal("echo made > made.txt", Assert.Single(result.RuntimeObservations).Command);
    }
}
