/*
 * Classifies a request and its parsed intent into a canonical intent summary. The resolved task
 * type is optional, and execution mode defaults to false.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface ICanonicalIntentClassifier
{
    Task<CanonicalIntentSummary> ClassifyAsync(
        GarneTo.Api.Contracts.AgentRequest request,
        GarneTo.Api.Core.Agent.Models.AgentIntent parsedIntent,
        GarneTo.Api.Core.Agent.Models.TaskType? resolvedTaskType = null,
        bool isExecutionMode = false,
        CancellationToken cancellationToken = default);
}
