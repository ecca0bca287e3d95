/*
 * Runs LlmInvestigationLoop end to end in a temporary workspace. A scripted model returns one JSON
 * decision per call and records every prompt it was sent. The tests check a read feeding the next
 * decision, several reads requested in one decision, an unusable action, refusal of an exact
 * repeated read, and shell commands held back until an approval gate agrees. They also check that
 * a final answer carrying a fractional divergence line still ends the run.
 */
using System.Text.Json;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Tools;
using GarneTo.Api.Core.Agent.Tools.Shell;
using GarneTo.Api.Core.Agent.Timeline;
using GarneTo.Api.Core.Repository;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GarneToApi.Tests.Investigation;

public class InvestigationLoopTests : IDisposable
{
    /// <summary>
    /// xUnit creates a class instance per test, so each test gets its own directory, removed in
    /// Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("loopA-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>Answers each model call with the next scripted decision and keeps what it was asked.</summary>
    private sealed class ScriptedModel(params string[] replies) : ILLMProvider, ILLMProviderFactory
    {
        /// <summary>
        /// The index of the next scripted reply, advanced on every ExecuteAsync call.
        /// </summary>
        private int _next;
        public List<string> Prompts { get; } = [];

        public ILLMProvider Create(bool useLocal) => this;

        public Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
        {
            // All message contents are joined so a test can search the full prompt of a given call
            // by its position.
            Prompts.Add(string.Join("\n", request.Messages.Select(message => message.Content)));
            // Math.Min clamps at the last reply, so once the script runs out the last decision
            // repeats; with two replies, the third call gets reply index 1.
            var reply = replies[Math.Min(_next++, replies.Length - 1)];
            return Task.FromResult(new LlmProviderResponse(JsonDocument.Parse(reply).RootElement.Clone(), reply, 10, 8, 2, "complete"));
        }

        public IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// The snapshot holds only the root path, and refreshing does nothing, so the loop finds no
    /// prebuilt index.
    /// </summary>
    private sealed class Index(string root) : IRepositoryIndexService
    {
        public RepositoryIndexSnapshot GetSnapshot() => new() { RootPath = root };
        public Task RefreshAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>Answers every approval with the same decision and counts the questions.</summary>
    private sealed class Gate(bool approve) : IActionGate
    {
        /// <summary>
        /// The number of approval requests, checked so a test can tell the gate was consulted
        /// exactly once.
        /// </summary>
        public int Asked { get; private set; }

        public Task<ActionDecision> RequestAsync(ActionRequest action, AgentRequest request, Func<AgentStreamEvent, Task> onStream, CancellationToken cancellationToken)
        {
            Asked++;
            // A refusal carries the reason "not now", and an approval carries none.
            return Task.FromResult(new ActionDecision(approve, ActionDecisionSource.User, approve ? null : "not now"));
        }
    }

    /// <summary>
    /// Without a gate, null is passed on as the action gate.
    /// </summary>
    private Task<(LlmInvestigationResult Result, ScriptedModel Model)> Investigate(params string[] replies)
        => Investigate(null, replies);

    private async Task<(LlmInvestigationResult Result, ScriptedModel Model)> Investigate(IActionGate? gate, params string[] replies)
    {
        var model = new ScriptedModel(replies);
        // Batched reads run through the loop itself, each in its own scope, as the worker wires it.
        LlmInvestigationLoop? loop = null;
        // The lambda captures loop before it is assigned; it runs only when a dispatcher is
        // resolved during a batch, which is after the assignment below.
        var services = new ServiceCollection()
            .AddScoped<IInvestigationReadDispatcher>(_ => loop!)
            .BuildServiceProvider();
        // Only the PowerShell command tool is registered, and gate! hands over null when no gate
        // was given.
        loop = new LlmInvestigationLoop(
            model, new Index(_root), NullAgentPolicyControlService.Instance, NullAgentAuditTrailService.Instance,
            new AgentTimelineService(), GarneTo.Api.Core.Agent.Memory.NullAgentMemoryService.Instance,
            NullLogger<LlmInvestigationLoop>.Instance, actionGate: gate!,
            toolExecutionService: new ToolExecutionService([new RunPowerShellCommandTool()]),
            readBatchRunner: new InvestigationReadBatchRunner(services.GetRequiredService<IServiceScopeFactory>()));
        var result = await loop.InvestigateAsync(new LlmInvestigationRequest
        {
            TaskId = "t1",
            WorkspaceRoot = _root,
            Objective = "What does the price rule return?",
        });
        return (result, model);
    }

    [Fact]
    public async Task A_question_is_answered_from_the_file_the_model_read()
    {
        Directory.CreateDirectory(Path.Combine(_root, "src"));
        File.WriteAllText(Path.Combine(_root, "src", "price.txt"), "price = base * 2\n");

        // Two decisions: a single read_file call, then a final answer citing that file as
        // evidence.
        var (result, model) = await Investigate(
            """{"action":"tool_call","tool":"read_file","arguments":{"path":"src/price.txt"}}""",
            """{"action":"final","kind":"direct_answer","content":"It doubles the base price.","evidence":[{"file":"src/price.txt","finding":"price = base * 2","startLine":1,"endLine":1,"confidence":0.9}]}""");

        Assert.Equal("direct_answer", result.FinalKind);
        Assert.Equal("It doubles the base price.", result.FinalContent);
        Assert.Equal(1, result.FileReadCount);
        // Separators are normalised so the path check also holds where the loop reports
        // backslashes.
        Assert.Contains("src/price.txt", result.Files.Select(file => file.Replace('\\', '/')));
        // The second decision was asked with what the read returned.
        Assert.Contains("price = base * 2", model.Prompts[1]);
    }

    [Fact]
    public async Task Independent_reads_asked_for_together_are_all_read_before_the_next_decision()
    {
        File.WriteAllText(Path.Combine(_root, "a.txt"), "alpha\n");
        File.WriteAllText(Path.Combine(_root, "b.txt"), "beta\n");

        var (result, model) = await Investigate(
            """{"action":"tool_call","tool_calls":[{"tool":"read_file","arguments":{"path":"a.txt"}},{"tool":"read_file","arguments":{"path":"b.txt"}}]}""",
            """{"action":"final","kind":"direct_answer","content":"both read"}""");

        Assert.Equal(2, result.FileReadCount);
        Assert.Equal(2, model.Prompts.Count);
        Assert.Contains("alpha", model.Prompts[1]);
        Assert.Contains("beta", model.Prompts[1]);
    }

    [Fact]
    public async Task Unusable_decisions_end_the_run_as_an_invalid_reply_and_an_exact_repeat_is_refused()
    {
        // An unknown action with no further replies ends the run flagged as an invalid reply, with
        // no final kind.
        var (invalid, _) = await Investigate("""{"action":"ponder"}""");
        Assert.True(invalid.InvalidJsonError);
        Assert.Null(invalid.FinalKind);

        File.WriteAllText(Path.Combine(_root, "a.txt"), "one\n");
        var read = """{"action":"tool_call","tool":"read_file","arguments":{"path":"a.txt"}}""";
        // Three identical reads and then a final answer; the fourth prompt must contain the
        // refusal, and the run still finishes with "done".
        var (repeated, model) = await Investigate(read, read, read, """{"action":"final","kind":"direct_answer","content":"done"}""");
        Assert.Equal("done", repeated.FinalContent);
        Assert.Contains("already made this exact read_file call", model.Prompts[3]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_command_runs_only_after_the_gate_approves_it(bool approve)
    {
        var gate = new Gate(approve);
        var (result, _) = await Investigate(gate,
            """{"action":"tool_call","tool":"powershell_command","arguments":{"command":"echo made > made.txt","requires_approval":true}}""",
            """{"action":"final","kind":"direct_answer","content":"done"}""");

        // In both theory cases the gate is asked exactly once.
        Assert.Equal(1, gate.Asked);
        // The command creates made.txt, so the file exists only when the gate approved.
        Assert.Equal(approve, File.Exists(Path.Combine(_root, "made.txt")));
        Assert.Equal(approve ? 1 : 0, result.TerminalExecutionCount);
        // A refused command still lets the run reach the following final decision.
        Assert.Equal("done", result.FinalContent);
    }

    [Fact]
    public async Task A_final_answer_whose_divergence_line_has_a_fraction_still_ends_the_run()
    {
        // The divergence line is 7.5 rather than an integer; the run must still end, and
        // FixShape.Where takes the path.
        var (result, _) = await Investigate("""{"action":"final","kind":"direct_answer","content":"done","divergence":{"path":"a.cs","line":7.5,"expected":"1","actual":"2"}}""");

        Assert.Equal("done", result.FinalContent);
        Assert.Equal("a.cs", result.FixShape?.Where);
    }
}
