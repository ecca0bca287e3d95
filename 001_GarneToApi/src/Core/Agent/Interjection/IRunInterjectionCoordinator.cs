/*
 * Drains interjections for a task against its current objective; the stream callback and provider
 * selection are nullable, and currentWorkIsSettled defaults to false.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Interjection;

public interface IRunInterjectionCoordinator
{
    Task<InterjectionHandlingResult> DrainAsync(
        string taskId,
        string currentObjective,
        bool useLocal,
        AgentProviderSelection? providerSelection,
        Func<AgentStreamEvent, Task>? onStream,
        CancellationToken cancellationToken,
        bool currentWorkIsSettled = false);
}
