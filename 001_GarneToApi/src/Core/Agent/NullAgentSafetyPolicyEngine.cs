/*
 * A safety policy engine that approves everything. Every evaluation returns an allowed, low-risk
 * result with no impacted paths, and no path is treated as protected from automatic modification.
 * The constructor is private, so callers use the shared Instance.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class NullAgentSafetyPolicyEngine : IAgentSafetyPolicyEngine
{
    public static readonly NullAgentSafetyPolicyEngine Instance = new();

    private NullAgentSafetyPolicyEngine() { }

    public AgentSafetyResult EvaluatePlan(
        IReadOnlyList<PlanStep> steps,
        AgentIntent intent,
        bool isRefactorRun = false) => Allow();

    public AgentSafetyResult EvaluateIntent(AgentIntent intent, TaskType taskType) => Allow();

    public AgentSafetyResult EvaluateTargetPath(
        string targetPath,
        bool highRiskApprovalGranted) => Allow();

    public bool IsAutoModificationProtected(string path) => false;

    public AgentSafetyResult EvaluateRunProgress(
        IReadOnlyCollection<string> changedFiles,
        IReadOnlyDictionary<string, int> changedLinesByFile,
        int totalChangedLines,
        int repairPasses,
        bool highRiskApprovalGranted,
        bool isRefactorRun = false,
        bool isPureResolvedRemoval = false) => Allow();

    /// <summary>
    /// A new result object is built on each call, so changing one returned result does not alter
    /// later answers.
    /// </summary>
    private static AgentSafetyResult Allow() => new()
    {
        Allowed = true,
        Reason = "Safety policy checks passed.",
        RiskLevel = "low",
        RequiresStrongerApproval = false,
        ImpactedPaths = []
    };
}
