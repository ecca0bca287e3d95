/*
 * Checks single orchestration rules through their static entry points. These are when a follow-up
 * resumes a checkpointed investigation, which responses may close queued requests, which files the
 * patch bypass may touch, and how task types are constrained or resolved. A last test checks that
 * an evaluation does not flag a reply as a parser failure just because it talks about parsing. The
 * evaluation test uses Unused from the run tests through the static using.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Checkpoints;
using GarneTo.Api.Core.Agent.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static GarneToApi.Tests.Orchestration.AgentOrchestratorRunTests;

namespace GarneToApi.Tests.Orchestration;

public class OrchestratorRunRulesTests
{
    /// <summary>
    /// A bare "continue" in the Execute stage resumes only when the run came back from a pause. In
    /// Investigate, inputs that continue the work or extend it to the checkpoint's file resume,
    /// while a bare "yes" or a request for a new file does not.
    /// </summary>
    [Theory]
    [InlineData(false, "Execute", "continue", false)]
    [InlineData(true, "Execute", "make it blue", true)]
    [InlineData(false, "Investigate", "please continue the investigation", true)]
    [InlineData(false, "Investigate", "also handle the empty list in Program.cs", true)]
    [InlineData(false, "Investigate", "yes, add it to the same file", true)]
    [InlineData(false, "Investigate", "yes", false)]
    [InlineData(false, "Investigate", "make a new file named notes.md", false)]
    public void A_follow_up_resumes_the_checkpointed_investigation_only_when_it_continues_it(
        bool resumedFromPause, string stage, string input, bool resumes)
    {
        var request = new AgentRequest
        {
            Input = input,
            ResumedFromPause = resumedFromPause,
            Context = new AgentRequestContext { Stage = Enum.Parse<RequestStage>(stage) },
        };
        // The checkpoint names src/Program.cs, the file the "Program.cs" row refers to.
        var checkpoint = new InvestigationCheckpointRecord { TargetPath = "src/Program.cs" };

        Assert.Equal(resumes, AgentOrchestrator.ShouldResumeInvestigation(request, checkpoint));
    }

    /// <summary>
    /// Only a "generate" response whose status is Completed or missing closes queued requests. A
    /// failed, blocked or cancelled status, or another type, keeps them open.
    /// </summary>
    [Theory]
    [InlineData("generate", "Completed", true)]
    [InlineData("generate", null, true)]
    [InlineData("generate", "Failed", false)]
    [InlineData("generate", "Blocked", false)]
    [InlineData("generate", "Cancelled", false)]
    [InlineData("Error", "Completed", false)]
    public void Only_a_delivering_run_closes_the_users_queued_requests(string type, string? status, bool closes)
        => Assert.Equal(closes, AgentOrchestrator.RunCanCloseRequests(new AgentResponse { Type = type, Status = status }));

    /// <summary>
    /// An empty site list lets the bypass target any file; otherwise the target must be one of the
    /// concluded sites.
    /// </summary>
    [Theory]
    [InlineData(new string[0], "src/Any.cs", true)]
    [InlineData(new[] { "src/Cart.cs" }, "src/Cart.cs", true)]
    [InlineData(new[] { "src/Cart.cs" }, "src/Checkout.cs", false)]
    public void The_patch_bypass_edits_only_the_site_the_investigation_concluded(string[] sites, string target, bool allowed)
        => Assert.Equal(allowed, AgentOrchestrator.BypassMayTargetFile(sites, target));

    [Fact]
    public void A_run_that_may_not_change_files_gets_a_read_only_task_type()
    {
        // Both the mayChangeFiles flag and the runForbidsChanges flag must turn a write task type
        // into a read-only one.
        Assert.False(AnswerOnlyTaskType.IsWriteTaskType(AnswerOnlyTaskType.Constrain(TaskType.BugFix, mayChangeFiles: false)));
        Assert.False(AnswerOnlyTaskType.IsWriteTaskType(AnswerOnlyTaskType.Constrain(TaskType.Generate, null, runForbidsChanges: true)));
    }

    [Fact]
    public void A_conversation_summary_prompt_on_a_fresh_chat_is_generated_not_planned()
    {
        // The input asks for a summary in a fresh chat at the intent stage. The resolver must
        // treat it as generation even though it mentions renamed handlers.
        const string input = "Summarize the conversation into compact technical memory. New messages to incorporate: the user renamed the handlers.";
        var request = new AgentRequest { Input = input, Context = new AgentRequestContext { Stage = RequestStage.Intent, Mode = AgentMode.Chat } };

        Assert.Equal(TaskType.Generate, new TaskTypeResolver().Resolve(request, new AgentIntent { Objective = input, OriginalInput = input }));
    }

    [Fact]
    public async Task An_evaluated_reply_that_only_mentions_parsing_is_no_parser_failure()
    {
        // The orchestrator always replies with text about a CSV reader parsing lines. A success
        // with no parser failure shows that a mention of parsing is not taken as a failure.
        var runner = new EvaluationRunner(new Replying("A CSV reader parses each line into fields."), new EmptyIndex(), Unused.Of<IValidationLoopService>(),
            Unused.Of<ITestRunner>(), [], NullLogger<EvaluationRunner>.Instance);

        var result = Assert.Single((await runner.RunAsync(new AgentEvaluationRequest { Scenarios = [new AgentEvaluationScenario { Id = "csv", Prompt = "How does a CSV reader work?" }] })).Results);

        Assert.False(result.ParserFailureDetected);
        Assert.True(result.Success);
    }

    /// <summary>
    /// Returns the same generate response for every request and ignores the stream callback and the
    /// token.
    /// </summary>
    private sealed class Replying(string content) : IAgentOrchestrator
    {
        public Task<AgentResponse> RunAsync(AgentRequest request, Func<AgentStreamEvent, Task>? emitAsync = null, CancellationToken cancellationToken = default)
            => Task.FromResult(new AgentResponse { Type = "generate", Content = content });
    }

    private sealed class EmptyIndex : GarneTo.Api.Core.Repository.IRepositoryIndexService
    {
        public RepositoryIndexSnapshot GetSnapshot() => new();

        public Task RefreshAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
