/*
 * Sends a Plan request in executor stage through the orchestrator twice, with the same scripted
 * edit both times. The first time no approval settings are given: the edit waits as a single
 * pending patch, and Calc.cs still subtracts. The second time, using a fresh workspace and a
 * settings store with EditFiles allowed, the step's edit is written and Calc.cs is reported as
 * changed.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.Persistence;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.Orchestration;

public class PlanStepsJoinTests
{
    [Fact]
    public async Task An_executor_stage_request_runs_the_plans_steps_and_writes_their_edits_only_when_the_approval_settings_allow_it()
    {
        // The search text has to match a line of Calc.cs exactly. The asserts then read the file
        // for "a - b" or "a + b" to tell whether the edit was written.
        var edit = """{"edits":[{"targetPath":"Calc.cs","search":"    public static int Sum(int a, int b) => a - b;","replace":"    public static int Sum(int a, int b) => a + b;"}]}""";
        // The policy engine uses default options in both runs, so the only difference between the
        // two runs is the approval settings.
        var policy = new ExecutionModePolicyEngine(Options.Create(new ExecutionModePolicyOptions()), NullLogger<ExecutionModePolicyEngine>.Instance);
        // As the evaluation runner's second call: the plan's steps, in executor stage.
        AgentRequest Request(string root) => new()
        {
            Input = "Make Sum add", TaskType = TaskType.Plan, TargetPath = "Calc.cs",
            Context = new() { Mode = AgentMode.Agent, Stage = RequestStage.Executor, WorkspaceRoot = root },
            Steps = [new PlanStep { Description = "Make Sum add", TargetPath = "Calc.cs", Action = "modify", Prompt = new() { Instruction = "Make Sum in Calc.cs add" } }]
        };

        // The worker's classifier: a Plan the client chose is a plan request, without asking the model.
        var classifier = new CanonicalIntentClassifier(new RunCoreJoinTests.RecordingProvider(_ => edit), NullLogger<CanonicalIntentClassifier>.Instance);
        // Without a settings store, the approval settings do not allow the edit, so the run stops
        // at ApprovalRequired.
        var held = AgentOrchestratorRunTests.Workspace();
        var waiting = await RunCoreJoinTests.Orchestrator(new RunCoreJoinTests.RecordingProvider(_ => edit), held, policy: policy, classifier: classifier).RunAsync(Request(held));
        Assert.Equal(("plan_execution", "ApprovalRequired"), (waiting.Type, waiting.Status));
        Assert.Single(waiting.PendingApprovalPatches);
        Assert.Contains("a - b", File.ReadAllText(Path.Combine(held, "Calc.cs")));

        // The settings file sits in the held workspace, but only the store object passed to the
        // second orchestrator matters.
        var settings = new FileApprovalSettingsStore(Path.Combine(held, "approval-settings.json"));
        settings.Save(null, 1, new ApprovalSettings { EditFiles = true });
        // A new workspace means the second run starts from the unedited Calc.cs, not from the file
        // left by the held run.
        var applied = AgentOrchestratorRunTests.Workspace();
        var done = await RunCoreJoinTests.Orchestrator(new RunCoreJoinTests.RecordingProvider(_ => edit), applied, policy: policy, settings: settings, classifier: classifier).RunAsync(Request(applied));
        Assert.Equal(("plan_execution", "Completed"), (done.Type, done.Status));
        Assert.Equal(["Calc.cs"], done.ChangedFiles);
        Assert.Contains("a + b", File.ReadAllText(Path.Combine(applied, "Calc.cs")));
    }
}
