/*
 * Each call opens its own connection and closes it when done, so the store keeps no open
 * connection between calls. The constructor creates the table if needed, saves upsert one row per
 * task id, and every read goes through QueryAsync, which returns the first column of each row as
 * text and leaves deserializing the JSON to its callers. The table name comes from options, while
 * the row values in saves and queries are passed as parameters.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent.Persistence;

namespace GarneTo.Api.Infrastructure.Persistence;

/// <summary>
/// Keeps each task's state as one JSON row in SQLite (AgentStateStore:ConnectionString, else
/// agent-state.db in the worker's data folder; table AgentStateStore:TableName).
/// </summary>
public sealed class SqliteAgentStateStore : IAgentStateStore
{
    private readonly string _connectionString;
    private readonly string _table;

    public SqliteAgentStateStore(IOptions<AgentStateStoreOptions> options)
    {
        var settings = options.Value;
        // A blank ConnectionString falls back to a file-based database in the worker's data
        // folder.
        _connectionString = string.IsNullOrWhiteSpace(settings.ConnectionString)
            ? new SqliteConnectionStringBuilder { DataSource = Path.Combine(WorkerDataPaths.DefaultDataDirectory(), "agent-state.db") }.ToString()
            : settings.ConnectionString;
        // The name is wrapped in double quotes with any inner quote doubled, so it is read as one
        // SQL identifier: my"table becomes "my""table".
        _table = "\"" + (string.IsNullOrWhiteSpace(settings.TableName) ? "agent_task_state" : settings.TableName).Replace("\"", "\"\"") + "\"";
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"""
            CREATE TABLE IF NOT EXISTS {_table} (
                task_id TEXT PRIMARY KEY,
                session_id TEXT NOT NULL,
                persisted_at_utc TEXT NOT NULL,
                state_json TEXT NOT NULL);
            """;
        command.ExecuteNonQuery();
    }

    public async Task SaveAsync(AgentPersistedState state, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(state.SessionState.TaskId);
        await using var connection = Open();
        await using var command = connection.CreateCommand();
        // An existing task id has its row overwritten, session id and timestamp included, so a
        // task keeps one row.
        command.CommandText = $"""
            INSERT INTO {_table} (task_id, session_id, persisted_at_utc, state_json) VALUES ($task, $session, $at, $json)
            ON CONFLICT(task_id) DO UPDATE SET session_id = excluded.session_id, persisted_at_utc = excluded.persisted_at_utc, state_json = excluded.state_json;
            """;
        command.Parameters.AddWithValue("$task", state.SessionState.TaskId);
        // A null session id is stored as an empty string because the column is NOT NULL.
        command.Parameters.AddWithValue("$session", state.SessionState.SessionId ?? string.Empty);
        // The round-trip format of a UTC time has a fixed width and ends in Z, so sorting these
        // strings orders rows by time, as ListBySessionIdAsync relies on.
        command.Parameters.AddWithValue("$at", state.PersistedAtUtc.UtcDateTime.ToString("O"));
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(state, AgentStateJson.Options));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// No row yields null through FirstOrDefault.
    /// </summary>
    public async Task<AgentPersistedState?> LoadAsync(string taskId, CancellationToken cancellationToken = default)
        => (await QueryAsync($"SELECT state_json FROM {_table} WHERE task_id = $value;", taskId, cancellationToken).ConfigureAwait(false))
            .Select(json => JsonSerializer.Deserialize<AgentPersistedState>(json, AgentStateJson.Options))
            .FirstOrDefault();

    public async Task<IReadOnlyList<string>> ListTaskIdsAsync(CancellationToken cancellationToken = default)
        => await QueryAsync($"SELECT task_id FROM {_table} ORDER BY task_id;", null, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Rows come oldest first by persisted_at_utc.
    /// </summary>
    public async Task<IReadOnlyList<AgentPersistedState>> ListBySessionIdAsync(string sessionId, CancellationToken cancellationToken = default)
        => (await QueryAsync($"SELECT state_json FROM {_table} WHERE session_id = $value ORDER BY persisted_at_utc;", sessionId, cancellationToken).ConfigureAwait(false))
            .Select(json => JsonSerializer.Deserialize<AgentPersistedState>(json, AgentStateJson.Options)!)
            .ToArray();

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private async Task<IReadOnlyList<string>> QueryAsync(string sql, string? value, CancellationToken cancellationToken)
    {
        await using var connection = Open();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // A null value adds no parameter, for queries that have no $value.
        if (value is not null)
        {
            command.Parameters.AddWithValue("$value", value);
        }

        var rows = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Every query here selects exactly one text column, read by index 0.
            rows.Add(reader.GetString(0));
        }

        return rows;
    }
}
