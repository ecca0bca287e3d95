/*
 * Immutable inputs for one scoped autonomous workflow run. The streaming callback and the
 * execution policy are optional and default to null.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed record ScopedAutonomousWorkflowContext(
    AgentRequest Request,
    AgentIntent Intent,
    AgentScopeDecision ScopeDecision,
    TaskType ResolvedTaskType,
    Func<AgentStreamEvent, Task>? OnStream = null,
    ExecutionModePolicyContext? ExecutionPolicy = null);
