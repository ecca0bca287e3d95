using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Checkpoints;
using Xunit;

namespace GarneToApi.Tests.Orchestration;

public class OrchestratorRunRulesTests
{
    /// <summary>
    /// Rows with ResumedFromPause resume whatever the input says. In Execute stage without a pause,
    /// even "continue" does not resume. In Investigate stage, wording that continues the
    /// investigation, names the checkpoint's file or points back to "the same file" resumes. A bare
    /// "yes" or a request for a new file does not.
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
        var checkpoint = new InvestigationCheckpointRecord { TargetPath = "src/Program.cs" };

        Assert.Equal(resumes, AgentOrchestrator.ShouldResumeInvestigation(request, checkpoint));
    }

    /// <summary>
    /// Only a "generate" run that completed, or has no status, closes queued requests. Failed,
    /// blocked and cancelled runs do not, and neither does an "Error" run that reports Completed.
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
    /// An empty site list restricts nothing, so any target is allowed.
    /// </summary>
    [Theory]
    [InlineData(new string[0], "src/Any.cs", true)]
    [InlineData(new[] { "src/Cart.cs" }, "src/Cart.cs", true)]
    [InlineData(new[] { "src/Cart.cs" }, "src/Checkout.cs", false)]
    public void The_patch_bypass_edits_only_the_site_the_investigation_concluded(string[] sites, string target, bool allowed)
        => Assert.Equal(allowed, AgentOrchestrator.BypassMayTargetFile(sites, target));
}
