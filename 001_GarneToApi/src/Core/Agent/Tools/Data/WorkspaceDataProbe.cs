using System.Data.Common;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace GarneTo.Api.Core.Agent.Tools.Data;

/// <summary>
/// Actually connects to a target's database, runs a statement, and returns what it read.
///
/// THE ONE RULE THAT MAKES THIS SAFE:
/// <para>
/// Every statement runs inside a transaction that ROLLS BACK. Always. Unconditionally. There is no
/// code path here that leaves a change committed.
/// </para>
///
/// Postgres (Npgsql) and SQLite are the providers this probe speaks.
/// </summary>
public static class WorkspaceDataProbe
{
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Lists the tables the probe can see, so the agent learns the schema's table names in one
    /// cheap round-trip.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ListTablesAsync(
        DataProvider provider, string connectionString, CancellationToken cancellationToken)
    {
        var sql = provider switch
        {
            DataProvider.Postgres =>
                "SELECT table_name FROM information_schema.tables WHERE table_schema = 'public' ORDER BY table_name",
            DataProvider.Sqlite =>
                "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name",
            _ => null
        };

        if (sql is null)
        {
            // Any provider without a catalog query yields an empty list rather than a failure.
            return [];
        }

        // Sixty names at most; a larger schema is silently cut to the first sixty alphabetically.
        var result = await RunAsync(provider, connectionString, sql, maxRows: 60, cancellationToken);

        return result.Succeeded
            ? result.Rows.Select(row => row.Values.FirstOrDefault()).Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name!).ToArray()
            : [];
    }

    /// <summary>
    /// Runs a statement against the connection and ROLLS IT BACK.
    ///
    /// Rows are returned verbatim, capped at <paramref name="maxRows"/> (between 1 and 200).
    /// </summary>
    public static async Task<DataProbeResult> RunAsync(
        DataProvider provider,
        string connectionString,
        string sql,
        int maxRows,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return DataProbeResult.Failed("A 'sql' statement is required.");
        }

        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return DataProbeResult.Failed(
                "No connection string is configured for this workspace, so there is no database to read.");
        }

        DbConnection? connection;
        try
        {
            connection = provider switch
            {
                DataProvider.Postgres => new NpgsqlConnection(connectionString),
                // SQLite opens read-only, so no statement can write, even one after a command that
                // ends the transaction.
                DataProvider.Sqlite => new SqliteConnection(new SqliteConnectionStringBuilder(connectionString) { Mode = SqliteOpenMode.ReadOnly }.ToString()),
                _ => throw new NotSupportedException(
                         "This workspace's data provider (" + provider + ") is not one this probe can speak. " +
                         "Postgres and SQLite are supported.")
            };
        }
        catch (NotSupportedException ex)
        {
            return DataProbeResult.Failed(ex.Message);
        }

        // Out-of-range caps are pulled into 1..200 rather than rejected: 0 or a negative asks for
        // one row, 500 gives 200.
        var cap = Math.Clamp(maxRows, 1, 200);

        // The connection is disposed after the transaction's finally block, so rollback always
        // happens on a still-open connection.
        await using (connection)
        {
            DbTransaction? transaction = null;

            var queryAttempted = false;

            try
            {
                try
                {
                    await connection.OpenAsync(cancellationToken);

                    transaction = await connection.BeginTransactionAsync(cancellationToken);

                    await using var command = connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText = sql;
                    command.CommandTimeout = (int)CommandTimeout.TotalSeconds;
                    // Postgres is sent the text as a one-command batch, which the server refuses when it
                    // holds more than one statement, so none can end the transaction ahead of a change.
                    await using var batch = connection is NpgsqlConnection postgres
                        ? new NpgsqlBatch(postgres, (NpgsqlTransaction)transaction) { BatchCommands = { new NpgsqlBatchCommand(sql) }, Timeout = command.CommandTimeout }
                        : null;
                    // Set just before execution so a failure report can tell a rejected statement
                    // apart from a connection or transaction that never opened.
                    queryAttempted = true;

                    await using var reader = batch is null
                        ? await command.ExecuteReaderAsync(cancellationToken)
                        : await batch.ExecuteReaderAsync(cancellationToken);

                    var rows = new List<IReadOnlyDictionary<string, string?>>();
                    var truncated = false;

                    while (await reader.ReadAsync(cancellationToken))
                    {
                        // One row past the cap is read before stopping, which is how truncation is
                        // detected without counting the full result.
                        if (rows.Count >= cap)
                        {
                            truncated = true;
                            break;
                        }

                        // Column lookups ignore case; if two columns share a name differing only
                        // in case, the later one overwrites the earlier.
                        var row = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = await reader.IsDBNullAsync(i, cancellationToken)
                                ? null
                                : Convert.ToString(reader.GetValue(i));
                        }

                        rows.Add(row);
                    }

                    var note = truncated
                        ? $"Returned the first {rows.Count} row(s); there are more. Narrow the query or aggregate it."
                        : $"Returned {rows.Count} row(s). Nothing was changed — the probe always rolls back.";

                    return new DataProbeResult(true, note, rows, truncated);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    return DataProbeResult.Failed("The query failed: " + ex.Message) with { QueryAttempted = queryAttempted };
                }
            }
            finally
            {
                // Rollback runs in finally so every exit, success, failure or cancellation,
                // discards the transaction's work.
                if (transaction is not null)
                {
                    // CancellationToken.None so a cancelled caller cannot skip the rollback;
                    // rollback errors are swallowed so they do not hide the original outcome.
                    try { await transaction.RollbackAsync(CancellationToken.None); } catch { }
                    await transaction.DisposeAsync();
                }
            }
        }
    }
}
