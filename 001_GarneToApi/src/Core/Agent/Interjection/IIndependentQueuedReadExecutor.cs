/*
 * Runs a queued task for its owning request, sending events through the stream callback, and
 * returns a result.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Interjection;

public interface IIndependentQueuedReadExecutor
{
    Task<IndependentReadResult> ExecuteAsync(
        QueuedTask item,
        AgentRequest owner,
        Func<AgentStreamEvent, Task> stream,
        CancellationToken token);
}
