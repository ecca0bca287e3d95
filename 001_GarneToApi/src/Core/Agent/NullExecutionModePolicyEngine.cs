/*
 * An execution-mode policy that imposes no limits. Resolve returns a context allowing any file,
 * every operation and unbounded change counts, and each evaluation approves. The constructor is
 * private, so callers use the shared Instance.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class NullExecutionModePolicyEngine : IExecutionModePolicyEngine
{
    public static readonly NullExecutionModePolicyEngine Instance = new();

    /// <summary>
    /// This context is built once and returned by every Resolve call, whatever the request, scope
    /// decision or task type. Every caller therefore receives this same object, including its
    /// ScopedFiles set.
    /// </summary>
    private static readonly ExecutionModePolicyContext AllowAllContext = new()
    {
        Summary = new Contracts.Models.ExecutionPolicySummary
        {
            Mode = Contracts.Models.ExecutionPolicyMode.EditAny,
            AllowedFileScope = "any",
            ScopedFiles = [],
            MaxFilesChanged = int.MaxValue,
            MaxLinesChangedPerFile = int.MaxValue,
            MaxTotalLinesChanged = int.MaxValue,
            MaxRepairPasses = int.MaxValue,
            AllowApply = true,
            AllowRepairLoop = true,
            AllowCommands = true,
            AllowTests = true,
            AllowBuildValidation = true,
        },
        RestrictToScopedFiles = false,
        ScopedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
    };

    private NullExecutionModePolicyEngine() { }

    public ExecutionModePolicyContext Resolve(
        AgentRequest request,
        AgentScopeDecision scopeDecision,
        TaskType resolvedTaskType) => AllowAllContext;

    public AgentSafetyResult EvaluateTaskType(ExecutionModePolicyContext context, TaskType taskType) => Allow();

    public AgentSafetyResult EvaluateTargetPath(ExecutionModePolicyContext context, string targetPath) => Allow();

    public AgentSafetyResult EvaluateRunProgress(
        ExecutionModePolicyContext context,
        IReadOnlyCollection<string> changedFiles,
        IReadOnlyDictionary<string, int> changedLinesByFile,
        int totalChangedLines,
        int repairPasses,
        bool isPureResolvedRemoval = false) => Allow();

    /// <summary>
    /// Unlike the other members, Evaluate builds a PolicyEvaluationResult with its own reason text
    /// and an empty list of triggered policies.
    /// </summary>
    public PolicyEvaluationResult Evaluate(AgentRequest request, string? mode = null) => new()
    {
        Allowed = true,
        Reason = "Null execution mode policy: all operations allowed.",
        RiskLevel = "low",
        AffectedPaths = [],
        TriggeredPolicies = [],
    };

    /// <summary>
    /// Each call creates a fresh allowed, low-risk result.
    /// </summary>
    private static AgentSafetyResult Allow() => new()
    {
        Allowed = true,
        Reason = "Execution policy checks passed.",
        RiskLevel = "low",
        RequiresStrongerApproval = false,
        ImpactedPaths = []
    };
}
