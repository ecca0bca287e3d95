/*
 * Ensures a harness browser for a request, with a stream callback for events, and returns its
 * availability.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Verification;

public interface IHarnessBrowserRuntime
{
    Task<HarnessBrowserAvailability> EnsureAsync(
        AgentRequest request,
        Func<AgentStreamEvent, Task> stream,
        CancellationToken token);
}
