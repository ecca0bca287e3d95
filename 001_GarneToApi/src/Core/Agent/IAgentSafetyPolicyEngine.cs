using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Every method returns an AgentSafetyResult except IsAutoModificationProtected, which returns a
/// plain bool. The run-progress check takes per-file line counts and a separate total. Its optional
/// flags default to false, so omitting them means a non-refactor run with no pure removal.
/// </summary>
public interface IAgentSafetyPolicyEngine
{
    /// <summary>
    /// Evaluates a complete plan before execution starts.
    /// Returns the highest-severity action across all plan steps.
    /// Unsafe plans must be blocked before execution.
    /// </summary>
    AgentSafetyResult EvaluatePlan(
        IReadOnlyList<PlanStep> steps,
        AgentIntent intent,
        bool isRefactorRun = false);

    /// <summary>
    /// Evaluates an intent for unsupported operation types.
    /// </summary>
    AgentSafetyResult EvaluateIntent(
        AgentIntent intent,
        TaskType taskType);

    /// <summary>
    /// Evaluates whether a target path is safe to modify.
    /// </summary>
    AgentSafetyResult EvaluateTargetPath(
        string targetPath,
        bool highRiskApprovalGranted);

    /// <summary>
    /// Returns true if the path is a protected source file that must never be auto-modified
    /// without explicit high-risk approval.
    /// </summary>
    bool IsAutoModificationProtected(string path);

    /// <summary>
    /// Evaluates a progressive run state against safety constraints.
    /// Must be called after each step completes to enforce limits before the next step.
    /// </summary>
    AgentSafetyResult EvaluateRunProgress(
        IReadOnlyCollection<string> changedFiles,
        IReadOnlyDictionary<string, int> changedLinesByFile,
        int totalChangedLines,
        int repairPasses,
        bool highRiskApprovalGranted,
        bool isRefactorRun = false,
        bool isPureResolvedRemoval = false);
}
