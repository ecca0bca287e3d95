/*
 * Every operation works directly on the files, with no cache and no lock: a save writes a uniquely
 * named temporary file and moves it over {taskId}.json, a load reads it back, and the listings
 * walk the folder. Every path goes through PathFor, so a bad task id fails before any file is
 * touched.
 */
using System.Text.Json;
using GarneTo.Api.Core.Agent.Persistence;

namespace GarneTo.Api.Infrastructure.Persistence;

/// <summary>
/// Keeps each task's state as one JSON file (agent-state/{taskId}.json in the worker's data
/// folder), written through a temporary file so a reader never sees half a record.
/// </summary>
public sealed class FileAgentStateStore(string? rootDirectory = null) : IAgentStateStore
{
    private readonly string _root = rootDirectory ?? Path.Combine(WorkerDataPaths.DefaultDataDirectory(), "agent-state");

    public async Task SaveAsync(AgentPersistedState state, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        Directory.CreateDirectory(_root);
        var path = PathFor(state.SessionState.TaskId);
        // The random part keeps two saves of the same task from writing the same temporary file;
        // whichever move runs last is kept.
        var temporary = path + "." + Guid.NewGuid().ToString("n") + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(state, AgentStateJson.Options), cancellationToken).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    public async Task<AgentPersistedState?> LoadAsync(string taskId, CancellationToken cancellationToken = default)
    {
        var path = PathFor(taskId);
        // A missing file gives null rather than an exception.
        return File.Exists(path)
            ? JsonSerializer.Deserialize<AgentPersistedState>(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false), AgentStateJson.Options)
            : null;
    }

    /// <summary>
    /// The temporary files end in .tmp, so the *.json pattern leaves them out; names are returned
    /// without .json, in ordinal order.
    /// </summary>
    public Task<IReadOnlyList<string>> ListTaskIdsAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<string>>(Directory.Exists(_root)
            ? Directory.EnumerateFiles(_root, "*.json").Select(Path.GetFileNameWithoutExtension).Select(name => name!).Order(StringComparer.Ordinal).ToArray()
            : Array.Empty<string>());

    public async Task<IReadOnlyList<AgentPersistedState>> ListBySessionIdAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        var states = new List<AgentPersistedState>();
        // Loads every task's file and keeps those whose session id matches exactly, case included,
        // in task-id order.
        foreach (var taskId in await ListTaskIdsAsync(cancellationToken).ConfigureAwait(false))
        {
            if (await LoadAsync(taskId, cancellationToken).ConfigureAwait(false) is { } state
                && string.Equals(state.SessionState.SessionId, sessionId, StringComparison.Ordinal))
            {
                states.Add(state);
            }
        }

        return states;
    }

    /// <summary>A task id that is not a plain file name is refused rather than let out of the folder.</summary>
    private string PathFor(string taskId)
    {
        // Path.GetInvalidFileNameChars includes the path separators, so an id such as "a/b" is
        // refused along with "." and "..".
        if (string.IsNullOrWhiteSpace(taskId) || taskId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || taskId is "." or "..")
        {
            throw new ArgumentException("A task id must be a plain file name.", nameof(taskId));
        }

        return Path.Combine(_root, taskId + ".json");
    }
}

internal static class AgentStateJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
