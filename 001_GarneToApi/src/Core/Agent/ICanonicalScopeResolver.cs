/*
 * Resolves canonical scope from the request, parsed intent, envelope and resolved task type.
 * Execution mode must be passed explicitly.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface ICanonicalScopeResolver
{
    CanonicalScopeResolutionResult Resolve(
        GarneTo.Api.Contracts.AgentRequest request,
        GarneTo.Api.Core.Agent.Models.AgentIntent parsedIntent,
        GarneTo.Api.Core.Agent.Models.CanonicalRequestEnvelope envelope,
        GarneTo.Api.Core.Agent.Models.TaskType resolvedTaskType,
        bool isExecutionMode);
}
