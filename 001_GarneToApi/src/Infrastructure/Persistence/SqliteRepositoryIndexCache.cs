/*
 * Caches one JSON-serialized artifact per workspace and file in SQLite, and a lookup hits only
 * when the stored mtime equals the caller's. Put overwrites a file's row whatever mtime it held,
 * TryGet treats any mtime mismatch as a miss, and Prune removes rows for files no longer present.
 * Each call opens and disposes its own connection.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using GarneTo.Api.Core.Repository;

namespace GarneTo.Api.Infrastructure.Persistence;

/// <summary>
/// Keeps indexed file artifacts across restarts in SQLite (repository-index.db in the worker's
/// data folder), one row per workspace and file; a row written for another mtime is a miss.
/// </summary>
public sealed class SqliteRepositoryIndexCache : IRepositoryIndexCache
{
    /// <summary>
    /// The same web-default options (camelCase names, case-insensitive reading) serialize and
    /// deserialize, so property names round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _connectionString;

    public SqliteRepositoryIndexCache()
        : this(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(WorkerDataPaths.DefaultDataDirectory(), "repository-index.db")
        }.ToString())
    {
    }

    public SqliteRepositoryIndexCache(string connectionString)
    {
        _connectionString = connectionString;
        // The composite primary key allows one row per workspace and file, which is what Put's ON
        // CONFLICT clause targets.
        Execute("""
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS repository_index_files (
                workspace_key TEXT NOT NULL,
                file_key TEXT NOT NULL,
                mtime_ticks INTEGER NOT NULL,
                artifact TEXT NOT NULL,
                PRIMARY KEY (workspace_key, file_key));
            """);
    }

    /// <summary>
    /// ExecuteScalar yields null when no row matches, including a row stored under a different
    /// mtime, and that becomes a cache miss.
    /// </summary>
    public RepositoryIndexService.RepositoryIndexedFileGraphArtifact? TryGet(string workspaceKey, string fileKey, long mtimeTicks)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT artifact FROM repository_index_files WHERE workspace_key = $workspace AND file_key = $file AND mtime_ticks = $mtime;";
        command.Parameters.AddWithValue("$workspace", workspaceKey);
        command.Parameters.AddWithValue("$file", fileKey);
        command.Parameters.AddWithValue("$mtime", mtimeTicks);
        return command.ExecuteScalar() is string artifact
            ? JsonSerializer.Deserialize<RepositoryIndexService.RepositoryIndexedFileGraphArtifact>(artifact, Json)
            : null;
    }

    /// <summary>
    /// Upserts the row, so the newest Put for a file replaces both its mtime and its artifact.
    /// </summary>
    public void Put(string workspaceKey, string fileKey, long mtimeTicks, RepositoryIndexService.RepositoryIndexedFileGraphArtifact artifact)
        => Execute("""
            INSERT INTO repository_index_files (workspace_key, file_key, mtime_ticks, artifact) VALUES ($workspace, $file, $mtime, $artifact)
            ON CONFLICT(workspace_key, file_key) DO UPDATE SET mtime_ticks = excluded.mtime_ticks, artifact = excluded.artifact;
            """, ("$workspace", workspaceKey), ("$file", fileKey), ("$mtime", mtimeTicks), ("$artifact", JsonSerializer.Serialize(artifact, Json)));

    /// <summary>
    /// Loads the current keys into a connection-scoped temporary table, then deletes this
    /// workspace's rows whose key is absent. All of this happens in one transaction. INSERT OR
    /// IGNORE drops duplicate keys. An empty collection deletes every row of the workspace.
    /// </summary>
    public void Prune(string workspaceKey, IReadOnlyCollection<string> currentFileKeys)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The temporary table lives as long as the connection, and it is cleared first so only
        // this call's keys count.
        command.CommandText = """
            CREATE TEMP TABLE IF NOT EXISTS current_files (file_key TEXT PRIMARY KEY);
            DELETE FROM current_files;
            """;
        command.ExecuteNonQuery();
        command.CommandText = "INSERT OR IGNORE INTO current_files (file_key) VALUES ($file);";
        // One parameter is rebound for each key, so a single command serves every insert.
        var file = command.Parameters.Add("$file", SqliteType.Text);
        foreach (var key in currentFileKeys)
        {
            file.Value = key;
            command.ExecuteNonQuery();
        }

        // The insert's parameter is removed before the command is reused for the delete, which
        // binds only $workspace.
        command.Parameters.Clear();
        command.CommandText = "DELETE FROM repository_index_files WHERE workspace_key = $workspace AND file_key NOT IN (SELECT file_key FROM current_files);";
        command.Parameters.AddWithValue("$workspace", workspaceKey);
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private void Execute(string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        command.ExecuteNonQuery();
    }
}
