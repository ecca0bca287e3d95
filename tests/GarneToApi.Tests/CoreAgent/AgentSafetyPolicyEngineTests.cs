using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.CoreAgent;

public class AgentSafetyPolicyEngineTests
{
    /// <summary>
    /// Built from default AgentSafetyOptions, so the file cap and line budget asserted below are
    /// the default limits.
    /// </summary>
    private static readonly AgentSafetyPolicyEngine Engine = new(Options.Create(new AgentSafetyOptions()));

    private static AgentIntent Targeting(string path, bool approved = false) =>
        new() { Objective = "change it", TargetPath = path, HighRiskApprovalGranted = approved };

    [Fact]
    public void A_source_file_is_allowed_and_a_lock_file_or_protected_folder_is_blocked()
    {
        var allowed = Engine.EvaluateIntent(Targeting("src/Calc.cs"), TaskType.Modify);
        Assert.True(allowed.Allowed);
        Assert.Equal("low", allowed.RiskLevel);

        var lockFile = Engine.EvaluateIntent(Targeting("web/package-lock.json"), TaskType.Modify);
        Assert.False(lockFile.Allowed);
        Assert.Equal(["web/package-lock.json"], lockFile.ImpactedPaths);

        // A backslash-separated path with a leading separator still counts as inside .git, and
        // granted approval does not lift the block.
        var gitFolder = Engine.EvaluateTargetPath(@"\.git\config", highRiskApprovalGranted: true);
        Assert.False(gitFolder.Allowed);
        Assert.Equal("high", gitFolder.RiskLevel);

        // A read-only task is not checked at all.
        Assert.True(Engine.EvaluateIntent(Targeting("web/package-lock.json"), TaskType.Explain).Allowed);
    }

    [Fact]
    public void A_config_file_needs_approval_and_passes_with_it()
    {
        var unapproved = Engine.EvaluateIntent(Targeting("src/appsettings.Development.json"), TaskType.Fix);
        Assert.False(unapproved.Allowed);
        Assert.True(unapproved.RequiresStrongerApproval);

        var approved = Engine.EvaluateIntent(Targeting("src/appsettings.Development.json", approved: true), TaskType.Fix);
        Assert.True(approved.Allowed);
        Assert.False(approved.RequiresStrongerApproval);
        Assert.Equal("high", approved.RiskLevel);
    }

    [Fact]
    public void Discovered_files_alone_report_a_blocked_path_without_denying()
    {
        // With no TargetPath, a blocked discovered file is reported in ImpactedPaths but does not
        // deny the intent.
        var intent = new AgentIntent { Objective = "tidy up", DiscoveredFiles = ["yarn.lock", "src/app.ts"] };

        var result = Engine.EvaluateIntent(intent, TaskType.Modify);

        Assert.True(result.Allowed);
        Assert.Equal(["yarn.lock"], result.ImpactedPaths);
    }

    [Fact]
    public void The_file_cap_blocks_a_run_and_a_broad_refactor_asks_for_approval()
    {
        // Nine steps, each on a different file, exceed the default file cap.
        var steps = Enumerable.Range(1, 9).Select(i => new PlanStep { TargetPath = $"src/F{i}.cs" }).ToArray();

        var plain = Engine.EvaluatePlan(steps, Targeting("src/F1.cs"));
        Assert.False(plain.Allowed);
        Assert.False(plain.RequiresStrongerApproval);

        // On a refactor run the same overflow becomes a request for stronger approval, and
        // granting it lets the plan through.
        var refactor = Engine.EvaluatePlan(steps, Targeting("src/F1.cs"), isRefactorRun: true);
        Assert.False(refactor.Allowed);
        Assert.True(refactor.RequiresStrongerApproval);
        Assert.True(Engine.EvaluatePlan(steps, Targeting("src/F1.cs", approved: true), isRefactorRun: true).Allowed);
    }

    [Fact]
    public void Run_progress_counts_code_lines_against_the_budget_but_not_documentation()
    {
        // README.md's 900 lines are left out of the budget; the 200 code lines stay within it.
        var docs = Engine.EvaluateRunProgress(["README.md", "src/a.cs"],
            new Dictionary<string, int> { ["README.md"] = 900, ["src/a.cs"] = 200 }, 1100, 0, false);
        Assert.True(docs.Allowed);

        // 301 lines in one code file exceed the budget, and the reason names that file.
        var tooManyLines = Engine.EvaluateRunProgress(["src/a.cs"], new Dictionary<string, int> { ["src/a.cs"] = 301 }, 301, 0, false);
        Assert.False(tooManyLines.Allowed);
        Assert.Contains("src/a.cs", tooManyLines.Reason);

        // A small five-line change is still denied when the fourth argument is 3.
        Assert.False(Engine.EvaluateRunProgress(["src/a.cs"], new Dictionary<string, int> { ["src/a.cs"] = 5 }, 5, 3, false).Allowed);
    }

    [Fact]
    public void The_execution_mode_refuses_a_modify_where_nothing_may_be_applied_and_lets_it_write_where_it_may()
    {
        // SuggestOnly refuses Modify. RequireApproval allows it, and CanWrite holds only for
        // Modify, not Review.
        var engine = new ExecutionModePolicyEngine(Options.Create(new ExecutionModePolicyOptions()), NullLogger<ExecutionModePolicyEngine>.Instance);
        var context = (ExecutionPolicyMode mode, TaskType taskType) =>
            engine.Resolve(new AgentRequest { Input = "change Add", ExecutionMode = mode }, new AgentScopeDecision(), taskType);

        Assert.False(engine.EvaluateTaskType(context(ExecutionPolicyMode.SuggestOnly, TaskType.Modify), TaskType.Modify).Allowed);
        Assert.True(engine.EvaluateTaskType(context(ExecutionPolicyMode.RequireApproval, TaskType.Modify), TaskType.Modify).Allowed);
        Assert.True(context(ExecutionPolicyMode.RequireApproval, TaskType.Modify).Summary.CanWrite);
        Assert.False(context(ExecutionPolicyMode.RequireApproval, TaskType.Review).Summary.CanWrite);
    }
}
