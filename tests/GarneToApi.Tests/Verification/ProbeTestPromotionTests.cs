/*
 * Tests ProbeTestPromotionService, which turns a behaviour probe that exposed a bug into a
 * regression test offered through the action gate. The first test walks each refusal reason and
 * each decline with a bare TestFirstGate. The second establishes a red test in a separate copy
 * with a real TestFirstGate and DeclaredTestSuiteRunner, then promotes it for the main root. Gate
 * approves and records every action, Judge always accepts, and Provider throws on any call, so an
 * unexpected model call surfaces as an error. Running pytest requires python with pytest
 * installed.
 */
using System.Collections.Immutable;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.TestGeneration;
using GarneTo.Api.Core.Agent.Verification;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;
using Xunit;

namespace GarneToApi.Tests.Verification;

public class ProbeTestPromotionTests
{
    private const string Claim = "add returns the sum of its arguments";
    /// <summary>
    /// add subtracts, so add(2, 2) gives 0, which matches the Observed text in Proof.
    /// </summary>
    private const string Calc = "def add(a, b):\n    return a - b\n";
    /// <summary>
    /// Against Calc the assertion compares 0 with 4 and fails, so pytest exits 1 and that exit code
    /// becomes the promotion's evidence.
    /// </summary>
    private const string Test = "from calc import add\n\n\ndef test_add_sums():\n    assert add(2, 2) == 4\n";
    /// <summary>
    /// Runs as python -m pytest -q, as the expected preview command confirms, and serves as both
    /// the probe's test suite and its regression suite.
    /// </summary>
    private static readonly DeclaredTestSuite Pytest = new("pytest", "python", "python", "-m pytest -q", "", "");

    [Fact]
    public async Task Promotion_is_refused_for_another_root_unprepared_or_unbound_content_an_incomplete_snapshot_and_declined_without_a_suite_opt_in_or_a_run_proof()
    {
        var root = Workspace();
        var other = Workspace();
        var probe = Probe(root);
        var proof = Proof();
        // A TestFirstGate built without arguments has established no red test, which the last
        // check in this test relies on.
        var service = new ProbeTestPromotionService(new TestFirstGate(), new Gate(), new Providers(), new Judge());
        // Defaults to a valid proof and probe, so each call below changes exactly one input.
        Task<ProbePromotionResult> Prepare(AgentRequest request, ProofStep? step = null, BehaviourProbePlan? plan = null, params ProbePromotionChange[] changes) =>
            service.PrepareAsync(request, step ?? proof, plan ?? probe, changes, CancellationToken.None);

        // The request's workspace differs from the probe snapshot's root.
        Assert.Equal("promotionUnavailable", (await Prepare(Request(other))).Reason);
        // Without preloaded workspace content there is no prepared content to bind the test to.
        Assert.Equal("preparedCurrentContentUnavailable", (await Prepare(Request(root, preloaded: false))).Reason);
        // Giving the probe its own script is expected to unbind it from the prepared content.
        Assert.Equal("preparedCurrentContentUnavailable", (await Prepare(Request(root), plan: probe with { Script = new("probe.py", "print(1)") })).Reason);
        // One ignored descendant means the snapshot skipped something, so it is treated as
        // incomplete.
        Assert.Equal("workspaceSnapshotUnavailable", (await Prepare(Request(root), plan: probe with { IgnoredDescendants = 1 })).Reason);
        // Three declines: a change that fixes add to a + b, the user opt-in switched off, and a
        // proof with no recorded run. Each one returns no reason and a Declined record instead of
        // an error.
        foreach (var declined in new[]
        {
            await Prepare(Request(root), changes: new ProbePromotionChange("calc.py", "def add(a, b):\n    return a + b\n")),
            await Prepare(Request(root, optIn: "off")),
            await Prepare(Request(root), step: proof with { Ran = null }),
        })
        {
            Assert.Equal((false, null), (declined.Promoted, declined.Reason));
            Assert.Equal(RegressionTestPromotionState.Declined, Assert.IsType<RegressionTestPromotion>(declined.Promotion).State);
        }
        // Accepted, but this gate established no red test for calc.py.
        Assert.Equal("promotionNotApplicable", (await Prepare(Request(root))).Reason);
        Directory.Delete(root, true);
        Directory.Delete(other, true);
    }

    [Fact]
    public async Task A_red_test_established_in_a_copy_is_promoted_after_it_fails_on_the_prepared_content_the_judge_finds_it_independent_and_the_repeat_fails_again()
    {
        var root = Workspace();
        var copy = Workspace();
        var judge = new Judge();
        var gate = new TestFirstGate(new Author(), new DeclaredTestSuiteRunner(), judge);
        // Established in the copy with calc.py as the code under test. Author supplies Test, and
        // the real runner's pytest failure yields FailedAsExpected.
        var red = await gate.EstablishAsync(Claim, copy, new Provider(), [], CancellationToken.None, codeUnderTest: "calc.py");
        Assert.Equal(RedGateOutcome.FailedAsExpected, red.Outcome);
        var actions = new Gate();

        // The same gate instance is passed so the service can use the red test established in the
        // copy while preparing for root.
        var result = await new ProbeTestPromotionService(gate, actions, new Providers(), judge)
            .PrepareAsync(Request(root), Proof(), Probe(root), [], CancellationToken.None);

        Assert.Equal((true, null, "proven", "valid_independent_red", null), (result.Promoted, result.Reason, result.FixState, result.JudgeDisposition, result.GraphState));
        var promotion = Assert.IsType<RegressionTestPromotion>(result.Promotion);
        Assert.Equal((RegressionTestPromotionState.Finalized, "test_calc.py", "probeProvesBugExists"), (promotion.State, promotion.TestPath, promotion.Certificate));
        // Exit code 1 is pytest's result for the single failing test.
        Assert.Equal(1, promotion.Evidence!.ExitCode);
        var asked = Assert.Single(actions.Asked);
        // The action offered is "run_probe". Its preview diff is the test path followed by the
        // test text, and its command runs pytest on that one file.
        Assert.Equal(("run_probe", "test_calc.py\n" + Test + "\npython -m pytest -q test_calc.py"), (asked.Tool, asked.Preview!.Diff + "\n" + asked.Preview.Command));
        // The judge received calc.py's current source tagged "scope-source".
        Assert.Contains(judge.Inputs, input => input.SentCode.Any(part => part.Kind == "scope-source" && part.Text == Calc));
        // Preparing writes nothing into the workspace.
        Assert.False(File.Exists(Path.Combine(root, "test_calc.py")));
        Directory.Delete(root, true);
        Directory.Delete(copy, true);
    }

    private static string Workspace()
    {
        var root = Directory.CreateTempSubdirectory("garneto-promo-").FullName;
        File.WriteAllText(Path.Combine(root, "calc.py"), Calc);
        File.WriteAllText(Path.Combine(root, "pytest.ini"), "[pytest]\n");
        return root;
    }

    /// <summary>
    /// The defaults make every check pass. The root is the same, content is preloaded, and the
    /// snapshot id "prepared_content" matches the probe's snapshot. calc.py is supplied as the
    /// prepared current content, and the opt-in is "on".
    /// </summary>
    private static AgentRequest Request(string root, bool preloaded = true, string optIn = "on") => new()
    {
        Context = new AgentRequestContext { WorkspaceRoot = root },
        SessionId = "session-1", OwnerTaskId = "task-1", ClientRequestId = "client-1", ReplayCommandKey = "replay-1",
        PreloadedWorkspaceContent = preloaded, WorkspaceSnapshot = new AgentWorkspaceSnapshot("prepared_content"),
        InputArtifacts = [new AgentInputArtifact("prepared_current_content", "calc.py", Calc)],
        Metadata = new Dictionary<string, string> { ["taskId"] = "task-1", ["userOptIn"] = optIn },
    };

    /// <summary>
    /// A holding regression proof with a recorded run. Ran is the field the third decline case
    /// removes.
    /// </summary>
    private static ProofStep Proof() => new()
    {
        Id = "proof-1", Kind = "regression", Claim = Claim, Scope = "calc.py", Observed = "add(2, 2) gave 0", Verdict = "holds",
        Ran = new ProofExecution("python probe.py", 1, 12),
    };

    /// <summary>
    /// The snapshot holds calc.py exactly as Calc, matching the request's input artifact, and has
    /// no script of its own.
    /// </summary>
    private static BehaviourProbePlan Probe(string root) => new(Claim, "python", "probe.py", [])
    {
        Workspace = new ProbeWorkspaceSnapshot(root, "prepared_content", ImmutableDictionary<string, string>.Empty.Add("calc.py", Calc)),
        TestSuite = Pytest, RegressionSuite = Pytest,
        CanonicalOperation = new ProbeCanonicalOperation("calc.add", 1, 0, 1),
    };

    private sealed class Author : IScenarioTestAuthor
    {
        public Task<ScenarioTest> WriteAsync(ScenarioTestRequest request, ILLMProvider provider, CancellationToken cancellationToken) =>
            Task.FromResult(new ScenarioTest("test_calc.py", Test, "adding 2 and 2 must give 4"));
    }

    private sealed class Judge : IRedFailureJudge
    {
        public List<RedFailureJudgeInput> Inputs { get; } = [];

        /// <summary>
        /// This overload always accepts and records nothing.
        /// </summary>
        public Task<RedFailureVerdict> JudgeAsync(string report, ScenarioTest test, string runOutput, ILLMProvider provider, CancellationToken cancellationToken) =>
            Task.FromResult(new RedFailureVerdict(true, "the sum assertion fired"));

        /// <summary>
        /// Records each input for later checks and tags the verdict "valid_independent_red", which
        /// comes back as result.JudgeDisposition.
        /// </summary>
        public Task<RedFailureVerdict> JudgeAsync(RedFailureJudgeInput input, CancellationToken cancellationToken)
        {
            Inputs.Add(input);
            return Task.FromResult(new RedFailureVerdict(true, "drives add itself") { Disposition = "valid_independent_red" });
        }
    }

    private sealed class Gate : IActionGate
    {
        public List<ActionRequest> Asked { get; } = [];

        public Task<ActionDecision> RequestAsync(ActionRequest action, AgentRequest request, Func<AgentStreamEvent, Task> onStream, CancellationToken cancellationToken)
        {
            Asked.Add(action);
            // Approves every action, so promotion is never stopped by the gate.
            return Task.FromResult(new ActionDecision(true, default, null));
        }
    }

    private sealed class Providers : ILLMProviderFactory
    {
        public ILLMProvider Create(bool useLocal) => new Provider();
    }

    /// <summary>
    /// Throws on any call, so the service must reach a result here without asking a model.
    /// </summary>
    private sealed class Provider : ILLMProvider
    {
        public Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
