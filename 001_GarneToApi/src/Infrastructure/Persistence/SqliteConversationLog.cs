/*
 * Stores conversation entries and per-conversation metadata in two SQLite tables, and every public
 * method opens and disposes its own connection. Append, Delete, DeleteAll and Move take one
 * in-process lock so their read-then-write steps do not interleave within an instance. Append
 * writes an entry and upserts its conversation row in one transaction. All entry reads go through
 * Query, which maps rows back to ConversationEntry. The constructor creates the schema, so a fresh
 * database file is usable as soon as an instance exists.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using GarneTo.Api.Core.Agent.Persistence;

namespace GarneTo.Api.Infrastructure.Persistence;

/// <summary>
/// The conversation log in SQLite (conversations.db in the worker's data folder). Entry ids count
/// from 1 within each conversation; an entry whose idempotency key the conversation already holds
/// is not written twice, the stored one is returned.
/// </summary>
public sealed class SqliteConversationLog : IConversationLog
{
    /// <summary>
    /// Every operation builds a new connection from this string; nothing holds a connection between
    /// calls.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// A plain object lock, so it serializes writers of this instance only, not other instances or
    /// processes opening the same file.
    /// </summary>
    private readonly object _writeGate = new();

    /// <summary>
    /// The database file goes in the worker data directory, which DefaultDataDirectory creates when
    /// it is missing.
    /// </summary>
    public SqliteConversationLog()
        : this(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(WorkerDataPaths.DefaultDataDirectory(), "conversations.db")
        }.ToString())
    {
    }

    /// <summary>
    /// Runs the schema script once per construction; IF NOT EXISTS makes repeated runs on an
    /// existing file harmless. The partial unique index enforces idempotency keys per conversation
    /// only where a key is given, so entries without one never collide.
    /// </summary>
    public SqliteConversationLog(string connectionString)
    {
        _connectionString = connectionString;
        using var connection = Open();
        Execute(connection, null, """
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS conversation_entries (
                conversation_key TEXT NOT NULL,
                entry_id INTEGER NOT NULL,
                kind TEXT NOT NULL,
                role TEXT NOT NULL,
                content TEXT NOT NULL,
                task_id TEXT NULL,
                at_utc TEXT NOT NULL,
                idempotency_key TEXT NULL,
                payload TEXT NULL,
                PRIMARY KEY (conversation_key, entry_id));
            CREATE UNIQUE INDEX IF NOT EXISTS ix_conversation_entries_idempotency
                ON conversation_entries (conversation_key, idempotency_key) WHERE idempotency_key IS NOT NULL;
            CREATE TABLE IF NOT EXISTS conversations (
                conversation_key TEXT PRIMARY KEY,
                session_id TEXT NOT NULL,
                workspace_root TEXT NOT NULL,
                title TEXT NOT NULL,
                updated_at_utc TEXT NOT NULL);
            """);
    }

    /// <summary>
    /// Assigns the next entry id as the current maximum plus one within the conversation, e.g.
    /// existing ids 1 to 3 give 4, and an empty conversation gives COALESCE(NULL, 0) + 1 = 1. A
    /// repeated idempotency key returns the stored entry, not the draft, and leaves the
    /// conversation row untouched.
    /// </summary>
    public ConversationEntry Append(ConversationEntryDraft draft)
    {
        // Rejects a null, empty or whitespace key before the lock is taken.
        ArgumentException.ThrowIfNullOrWhiteSpace(draft.ConversationKey);
        // Without the lock, two Appends could read the same maximum id, and the second insert
        // would fail on the (conversation_key, entry_id) primary key.
        lock (_writeGate)
        {
            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            // The lookup runs inside the transaction on the same connection, so it sees the same
            // state the id calculation will use.
            if (draft.IdempotencyKey is not null
                && Query(connection, transaction, "SELECT * FROM conversation_entries WHERE conversation_key = $key AND idempotency_key = $idempotency;",
                    ("$key", draft.ConversationKey), ("$idempotency", draft.IdempotencyKey)).FirstOrDefault() is { } existing)
            {
                return existing;
            }

            var entryId = Convert.ToInt64(Scalar(connection, transaction,
                "SELECT COALESCE(MAX(entry_id), 0) + 1 FROM conversation_entries WHERE conversation_key = $key;",
                ("$key", draft.ConversationKey)));
            // AtUtc falls back to the current time, and cloning the payload gives the entry a
            // JsonElement that does not depend on the draft's document.
            var entry = new ConversationEntry(entryId, draft.ConversationKey, draft.Kind, draft.Role, draft.Content, draft.TaskId,
                draft.AtUtc ?? DateTimeOffset.UtcNow, draft.IdempotencyKey, draft.Payload?.Clone());
            // The upsert stores empty strings for a null session, root or title on first insert.
            // On later appends, a null or empty value keeps the stored one and a non-empty value
            // replaces it. For example, a title of null, then "Fix build", then "" leaves "Fix
            // build". The update time is always set to the entry's time, written in the round-trip
            // "O" format that Query and List parse back.
            Execute(connection, transaction, """
                INSERT INTO conversation_entries (conversation_key, entry_id, kind, role, content, task_id, at_utc, idempotency_key, payload)
                VALUES ($key, $id, $kind, $role, $content, $task, $at, $idempotency, $payload);
                INSERT INTO conversations (conversation_key, session_id, workspace_root, title, updated_at_utc)
                VALUES ($key, COALESCE($session, ''), COALESCE($root, ''), COALESCE($title, ''), $at)
                ON CONFLICT(conversation_key) DO UPDATE SET
                    session_id = COALESCE(NULLIF($session, ''), session_id),
                    workspace_root = COALESCE(NULLIF($root, ''), workspace_root),
                    title = COALESCE(NULLIF($title, ''), title),
                    updated_at_utc = $at;
                """,
                ("$key", entry.ConversationKey), ("$id", entry.EntryId), ("$kind", entry.Kind.ToString()), ("$role", entry.Role),
                ("$content", entry.Content), ("$task", entry.TaskId), ("$at", entry.AtUtc.ToString("O")), ("$idempotency", entry.IdempotencyKey),
                ("$payload", entry.Payload?.GetRawText()), ("$session", draft.SessionId), ("$root", draft.WorkspaceRoot), ("$title", draft.Title));
            // Until this commit the entry and the conversation row are pending together; disposing
            // an uncommitted transaction rolls back both.
            transaction.Commit();
            return entry;
        }
    }

    /// <summary>
    /// Pages forward: entries after afterEntryId in ascending id order, at most max of them, so
    /// afterEntryId 10 with max 500 yields ids 11 to 510 when present. A negative max is clamped to
    /// 0, which returns nothing.
    /// </summary>
    public IReadOnlyList<ConversationEntry> Read(string conversationKey, long afterEntryId = 0, int max = 500)
        => Query(null, null, "SELECT * FROM conversation_entries WHERE conversation_key = $key AND entry_id > $after ORDER BY entry_id LIMIT $max;",
            ("$key", conversationKey), ("$after", afterEntryId), ("$max", Math.Max(0, max)));

    /// <summary>
    /// BETWEEN includes both ends, so 3 to 5 yields ids 3, 4 and 5, and a from greater than to
    /// yields nothing.
    /// </summary>
    public IReadOnlyList<ConversationEntry> ReadRange(string conversationKey, long fromEntryId, long toEntryId)
        => Query(null, null, "SELECT * FROM conversation_entries WHERE conversation_key = $key AND entry_id BETWEEN $from AND $to ORDER BY entry_id;",
            ("$key", conversationKey), ("$from", fromEntryId), ("$to", toEntryId));

    /// <summary>Case-insensitive substring match; the newest matches first.</summary>
    public IReadOnlyList<ConversationEntry> Search(string conversationKey, string query, int max = 20)
        => string.IsNullOrWhiteSpace(query)
            ? Array.Empty<ConversationEntry>()
            : Query(null, null, "SELECT * FROM conversation_entries WHERE conversation_key = $key AND instr(lower(content), lower($query)) > 0 ORDER BY entry_id DESC LIMIT $max;",
                ("$key", conversationKey), ("$query", query.Trim()), ("$max", Math.Max(0, max)));

    /// <summary>
    /// Kind is compared with the enum name because Append stores Kind.ToString(); the highest-id
    /// Summary entry wins, and the result is null when there is none.
    /// </summary>
    public ConversationEntry? LatestSummary(string conversationKey)
        => Query(null, null, "SELECT * FROM conversation_entries WHERE conversation_key = $key AND kind = $kind ORDER BY entry_id DESC LIMIT 1;",
            ("$key", conversationKey), ("$kind", nameof(ConversationEntryKind.Summary))).FirstOrDefault();

    /// <summary>
    /// Orders conversations by the stored update-time text, newest first, and counts each
    /// conversation's entries with a correlated subquery.
    /// </summary>
    public IReadOnlyList<ConversationSummaryListing> List(int max = 100)
    {
        using var connection = Open();
        using var command = Command(connection, null, """
            SELECT c.conversation_key, c.session_id, c.workspace_root, c.title,
                   (SELECT COUNT(*) FROM conversation_entries e WHERE e.conversation_key = c.conversation_key), c.updated_at_utc
            FROM conversations c ORDER BY c.updated_at_utc DESC LIMIT $max;
            """, ("$max", Math.Max(0, max)));
        using var reader = command.ExecuteReader();
        var listings = new List<ConversationSummaryListing>();
        while (reader.Read())
        {
            listings.Add(new ConversationSummaryListing(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.GetInt32(4), DateTimeOffset.Parse(reader.GetString(5), System.Globalization.CultureInfo.InvariantCulture)));
        }

        return listings;
    }

    /// <summary>
    /// Both deletes run in one command, and ExecuteNonQuery sums rows affected across them, so the
    /// result is true when either an entry or a conversation row existed.
    /// </summary>
    public bool Delete(string conversationKey)
    {
        lock (_writeGate)
        {
            using var connection = Open();
            return Execute(connection, null,
                "DELETE FROM conversation_entries WHERE conversation_key = $key; DELETE FROM conversations WHERE conversation_key = $key;",
                ("$key", conversationKey)) > 0;
        }
    }

    /// <summary>Returns how many conversations were removed.</summary>
    public int DeleteAll()
    {
        lock (_writeGate)
        {
            using var connection = Open();
            // Counting the union of keys from both tables before deleting counts a key present in
            // both only once, and still counts keys present in just one.
            var count = Convert.ToInt32(Scalar(connection, null,
                "SELECT COUNT(*) FROM (SELECT conversation_key FROM conversations UNION SELECT conversation_key FROM conversation_entries);"));
            Execute(connection, null, "DELETE FROM conversation_entries; DELETE FROM conversations;");
            return count;
        }
    }

    /// <summary>
    /// Moves every entry to the new key and workspace. Refused when there is nothing to move or the
    /// target already holds a conversation.
    /// </summary>
    public bool Move(string fromKey, string toKey, string workspaceRoot)
    {
        lock (_writeGate)
        {
            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            // Existence counts entries only, so a target key that has a conversation row but no
            // entries is not treated as occupied.
            var exists = (string key) => Convert.ToInt64(Scalar(connection, transaction,
                "SELECT COUNT(*) FROM conversation_entries WHERE conversation_key = $key;", ("$key", key))) > 0;
            // Returning here leaves the transaction uncommitted; its disposal discards it.
            if (string.Equals(fromKey, toKey, StringComparison.Ordinal) || !exists(fromKey) || exists(toKey))
            {
                return false;
            }

            // The target's stale conversation row is deleted before the source row is renamed,
            // otherwise the rename would hit the conversations primary key. If the source has no
            // conversation row, the update changes nothing and the target ends up without one.
            Execute(connection, transaction, """
                UPDATE conversation_entries SET conversation_key = $to WHERE conversation_key = $from;
                DELETE FROM conversations WHERE conversation_key = $to;
                UPDATE conversations SET conversation_key = $to, workspace_root = $root WHERE conversation_key = $from;
                """, ("$from", fromKey), ("$to", toKey), ("$root", workspaceRoot));
            transaction.Commit();
            return true;
        }
    }

    /// <summary>
    /// The returned connection is already open and belongs to the caller, who disposes it.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Null values are sent as DBNull so they become SQL NULL, which the COALESCE and NULLIF
    /// expressions in Append rely on.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }

    /// <summary>
    /// Returns the affected row count summed over all statements in the SQL text.
    /// </summary>
    private static int Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string, object?)[] parameters)
    {
        using var command = Command(connection, transaction, sql, parameters);
        return command.ExecuteNonQuery();
    }

    private static object? Scalar(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string, object?)[] parameters)
    {
        using var command = Command(connection, transaction, sql, parameters);
        return command.ExecuteScalar();
    }

    /// <summary>
    /// When a connection is passed in, the query runs on it inside the given transaction; otherwise
    /// it opens one and disposes it afterward. Disposing a null owned reference does nothing.
    /// </summary>
    private IReadOnlyList<ConversationEntry> Query(SqliteConnection? connection, SqliteTransaction? transaction, string sql, params (string, object?)[] parameters)
    {
        using var owned = connection is null ? Open() : null;
        using var command = Command(connection ?? owned!, transaction, sql, parameters);
        using var reader = command.ExecuteReader();
        var entries = new List<ConversationEntry>();
        while (reader.Read())
        {
            // Cloning detaches the payload element from the parsed JsonDocument, so the entry
            // keeps a self-contained value.
            var payload = reader.IsDBNull(reader.GetOrdinal("payload")) ? (JsonElement?)null : JsonDocument.Parse(reader.GetString(reader.GetOrdinal("payload"))).RootElement.Clone();
            // Columns are read by name, so the column order of SELECT * does not matter.
            // Enum.Parse throws if a stored kind no longer names a ConversationEntryKind member.
            entries.Add(new ConversationEntry(
                reader.GetInt64(reader.GetOrdinal("entry_id")),
                reader.GetString(reader.GetOrdinal("conversation_key")),
                Enum.Parse<ConversationEntryKind>(reader.GetString(reader.GetOrdinal("kind"))),
                reader.GetString(reader.GetOrdinal("role")),
                reader.GetString(reader.GetOrdinal("content")),
                reader.IsDBNull(reader.GetOrdinal("task_id")) ? null : reader.GetString(reader.GetOrdinal("task_id")),
                DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("at_utc")), System.Globalization.CultureInfo.InvariantCulture),
                reader.IsDBNull(reader.GetOrdinal("idempotency_key")) ? null : reader.GetString(reader.GetOrdinal("idempotency_key")),
                payload));
        }

        return entries;
    }
}
