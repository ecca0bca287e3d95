using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Interjection;

/// <summary>
/// For hosts that run the agent without any way to redirect it, or for tests.
/// Every queued interjection stays queued and the run behaves exactly as it
/// always has.
/// </summary>
public sealed class NullRunInterjectionCoordinator : IRunInterjectionCoordinator
{
    private NullRunInterjectionCoordinator()
    {
    }

    public static readonly NullRunInterjectionCoordinator Instance = new();

    /// <summary>
    /// Nothing is drained, so queued messages stay in place and the caller always sees an empty
    /// result with no stop requested.
    /// </summary>
    public Task<InterjectionHandlingResult> DrainAsync(
        string taskId,
        string currentObjective,
        bool useLocal,
        AgentProviderSelection? providerSelection,
        Func<AgentStreamEvent, Task>? onStream,
        CancellationToken cancellationToken,
        bool currentWorkIsSettled = false)
        => Task.FromResult(InterjectionHandlingResult.Empty);
}
