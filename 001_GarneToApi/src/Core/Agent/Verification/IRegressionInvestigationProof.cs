/*
 * Takes an existing investigation result and returns an enriched LlmInvestigationResult, with a
 * stream callback for events along the way.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Verification;

public interface IRegressionInvestigationProof
{
    Task<LlmInvestigationResult> EnrichAsync(
        AgentRequest request,
        LlmInvestigationResult result,
        Func<AgentStreamEvent, Task> stream,
        CancellationToken token);
}
