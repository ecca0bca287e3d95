using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface IAgentOrchestrator
{
    /// <summary>
    /// emitAsync returns a Task, so a handler can be asynchronous. It may also be null.
    /// </summary>
    Task<AgentResponse> RunAsync(
        AgentRequest request,
        Func<AgentStreamEvent, Task>? emitAsync = null,
        CancellationToken cancellationToken = default);
}
