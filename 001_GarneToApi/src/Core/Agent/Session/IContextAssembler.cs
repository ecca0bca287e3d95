/*
 * Assembles context for an agent request asynchronously and cancellably.
 */
namespace GarneTo.Api.Core.Agent.Session;

public interface IContextAssembler
{
    Task<AssembledContext> AssembleAsync(GarneTo.Api.Contracts.AgentRequest request, CancellationToken cancellationToken = default);
}
