/*
 * Stores successful LLM responses in a SQLite table as JSON. Rows are keyed by the key that
 * MemoryLlmResponseCache.BuildKey derives from the provider id and the request. TryGet and Store
 * both check CanCache first, then create the schema lazily once through EnsureInitialized, and
 * open a fresh connection for each call. Store upserts the row and then deletes everything except
 * the MaxEntries newest rows by created_at_utc.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using GarneTo.Api.Infrastructure.Persistence;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

public sealed class SqliteLlmResponseCache : ILlmResponseCache
{
    private const string TableName = "llm_response_cache";
    /// <summary>
    /// Web defaults (camelCase, case-insensitive reading) are used for both writing and reading
    /// payloads, so the two stay compatible.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _connectionString;
    private readonly LlmResponseCacheOptions _options;
    // volatile: multiple AgentChannelWorker tasks probe/store concurrently, so a
    // non-volatile flag lets a thread act on a stale view of initialization state.
    private volatile bool _initialized;
    /// <summary>
    /// One permit, so only one thread at a time runs the schema setup.
    /// </summary>
    private readonly SemaphoreSlim _initializationLock = new(1, 1);

    /// <summary>
    /// The registered form: the cache lives in llm-response-cache.db in the worker's data folder.
    /// </summary>
    public SqliteLlmResponseCache(IOptions<LlmResponseCacheOptions> options)
        : this(
            new SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(WorkerDataPaths.DefaultDataDirectory(), "llm-response-cache.db")
            }.ToString(),
            options.Value)
    {
    }

    public SqliteLlmResponseCache(string connectionString, LlmResponseCacheOptions options)
    {
        // A null connection string becomes empty instead of throwing here.
        _connectionString = connectionString?.Trim() ?? string.Empty;
        _options = options;
    }

    public bool TryGet(string providerId, LlmExecutionRequest request, out LlmProviderResponse response)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        ArgumentNullException.ThrowIfNull(request);

        // The out value is assigned before any early return, so callers must rely on the returned
        // bool and not on the response.
        response = LlmProviderResponse.Empty;
        if (!CanCache(request)) return false;

        EnsureInitialized();

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT payload FROM \"{TableName}\" WHERE cache_key = $key;";
        command.Parameters.AddWithValue("$key", MemoryLlmResponseCache.BuildKey(providerId, request));
        // A missing row (null scalar) or a blank payload is a miss, not an error.
        if (command.ExecuteScalar() is not string payload || string.IsNullOrWhiteSpace(payload)) return false;

        // A stored JSON literal null is treated as a miss. Malformed JSON throws JsonException to
        // the caller.
        var cached = JsonSerializer.Deserialize<MemoryLlmResponseCache.CachedProviderResponse>(payload, JsonOptions);
        if (cached is null) return false;

        response = cached.ToResponse();
        return true;
    }

    public void Store(string providerId, LlmExecutionRequest request, LlmProviderResponse response)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        ArgumentNullException.ThrowIfNull(request);
        // A length stop has missing content. Caching it would keep replaying that partial artifact.
        if (!CanCache(request) || !response.Success || string.Equals(response.FinishReason, "length", StringComparison.OrdinalIgnoreCase)) return;

        EnsureInitialized();
        // The payload is built before the connection opens, so a serialization error leaves the
        // table untouched.
        var payload = JsonSerializer.Serialize(MemoryLlmResponseCache.CachedProviderResponse.FromResponse(response), JsonOptions);

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            $$"""
            INSERT INTO "{{TableName}}" (cache_key, payload, created_at_utc)
            VALUES ($key, $payload, $createdAt)
            ON CONFLICT(cache_key) DO UPDATE
            SET payload = excluded.payload, created_at_utc = excluded.created_at_utc;
            """;
        command.Parameters.AddWithValue("$key", MemoryLlmResponseCache.BuildKey(providerId, request));
        command.Parameters.AddWithValue("$payload", payload);
        // The round-trip "O" format of a UTC time has a fixed width, so SQLite's text ordering in
        // the cleanup below matches chronological order.
        command.Parameters.AddWithValue("$createdAt", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        command.ExecuteNonQuery();

        using var cleanup = connection.CreateCommand();
        cleanup.CommandText =
            $$"""
            DELETE FROM "{{TableName}}"
            WHERE cache_key NOT IN (
                SELECT cache_key FROM "{{TableName}}" ORDER BY created_at_utc DESC LIMIT $max);
            """;
        // A MaxEntries of zero or less is raised to 1, so the row just written survives. With
        // MaxEntries 500, only the 500 newest keys remain after each store.
        cleanup.Parameters.AddWithValue("$max", Math.Max(1, _options.MaxEntries));
        cleanup.ExecuteNonQuery();
    }

    /// <summary>
    /// Caching requires the feature to be enabled. Retry requests are cached only when CacheRetries
    /// is set, and a request with no messages is never cached.
    /// </summary>
    private bool CanCache(LlmExecutionRequest request) => _options.Enabled && (_options.CacheRetries || !request.IsRetry) && request.Messages.Count > 0;

    private void EnsureInitialized()
    {
        // The fast path reads the volatile flag without taking the lock.
        if (_initialized) return;
        _initializationLock.Wait();
        try
        {
            // Checked again under the lock, because another thread may have finished setup while
            // this one waited.
            if (_initialized) return;
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            // WAL lets readers continue while a write is in progress. The descending index on
            // created_at_utc serves the ORDER BY in Store's cleanup.
            command.CommandText =
                $$"""
                PRAGMA journal_mode=WAL;
                CREATE TABLE IF NOT EXISTS "{{TableName}}"
                (
                    cache_key TEXT PRIMARY KEY,
                    payload TEXT NOT NULL,
                    created_at_utc TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS "ix_{{TableName}}_created_at" ON "{{TableName}}" (created_at_utc DESC);
                """;
            command.ExecuteNonQuery();
            // Set only after the statements succeed. If they throw, the flag stays false and the
            // next call tries setup again.
            _initialized = true;
        }
        finally
        {
            _initializationLock.Release();
        }
    }
}
