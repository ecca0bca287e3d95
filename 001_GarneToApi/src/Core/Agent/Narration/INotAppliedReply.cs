/*
 * Asynchronously writes reply text from the facts of a change that was not applied and the agent
 * request.
 */
using GarneTo.Api.Contracts;

namespace GarneTo.Api.Core.Agent.Narration;

public interface INotAppliedReply
{
    Task<string> WriteAsync(
        NotAppliedFacts facts,
        AgentRequest request,
        CancellationToken cancellationToken);
}
