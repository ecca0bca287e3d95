/*
 * Saves agent run state asynchronously and reads it back by task id or by session, or lists every
 * stored task id.
 */
namespace GarneTo.Api.Core.Agent.Persistence;

public interface IAgentStateStore
{
    Task SaveAsync(
        AgentPersistedState state,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle a task id that has no stored state.
    /// </summary>
    Task<AgentPersistedState?> LoadAsync(
        string taskId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> ListTaskIdsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the run state a given session left behind.
    /// </summary>
    Task<IReadOnlyList<AgentPersistedState>> ListBySessionIdAsync(
        string sessionId,
        CancellationToken cancellationToken = default);
}
