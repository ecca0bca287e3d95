/*
 * Declares execution-mode and enterprise policy lookups. Resolve builds an
 * ExecutionModePolicyContext from a request, a scope decision and a task type. The task-type,
 * target-path and run-progress checks each take that context, so Resolve must run before them.
 * Evaluate works from the request and an optional mode instead of a context.
 */
using System.Collections.Generic;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface IExecutionModePolicyEngine
{
    ExecutionModePolicyContext Resolve(AgentRequest request, AgentScopeDecision scopeDecision, TaskType resolvedTaskType);

    AgentSafetyResult EvaluateTaskType(ExecutionModePolicyContext context, TaskType taskType);

    AgentSafetyResult EvaluateTargetPath(ExecutionModePolicyContext context, string? targetPath);

    AgentSafetyResult EvaluateRunProgress(
        ExecutionModePolicyContext context,
        IReadOnlyCollection<string> changedFiles,
        IReadOnlyDictionary<string, int> changedLinesByFile,
        int totalChangedLines,
        int repairPasses,
        bool isPureResolvedRemoval = false);

    PolicyEvaluationResult Evaluate(AgentRequest request, string? mode = null);
}

public interface IEnterprisePolicyService
{
    EnterpriseEffectivePolicy GetEffectivePolicy(string? workspacePath = null);
}
