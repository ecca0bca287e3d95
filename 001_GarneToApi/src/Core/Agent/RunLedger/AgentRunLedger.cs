/*
 * Records what happens during agent runs. The file ledger appends each entry as one JSON line to a
 * file named after its stream id, and reads the newest lines back. The composite writes each entry
 * to that file and to observability, but reads only from the file. The null ledger keeps nothing
 * and reads back an empty list.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using GarneTo.Api.Infrastructure.Storage;

namespace GarneTo.Api.Core.Agent.RunLedger;

public sealed class NullAgentRunLedger : IAgentRunLedger
{
    public static readonly NullAgentRunLedger Instance = new();

    public void Append(AgentRunLedgerEntry entry)
    {
    }

    public IReadOnlyList<AgentRunLedgerEntry> GetEntries(string streamId, int maxEntries = 500) => Array.Empty<AgentRunLedgerEntry>();
}

/// <summary>
/// The durable ledger: one JSON line per entry, one file per stream, under the worker's logs. A
/// failed write is dropped, never thrown, so recording cannot break a run.
/// </summary>
public sealed class AgentRunLedger : IAgentRunLedger
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _root;
    /// <summary>
    /// One lock object per file path, compared case-insensitively, so an append and a read of the
    /// same stream never overlap within this instance, while different streams do not block each
    /// other.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _locks = new(StringComparer.OrdinalIgnoreCase);

    public AgentRunLedger(IHostEnvironment environment)
        : this(WorkerStoragePaths.LogsSubdirectory(environment.ContentRootPath, "run-ledger"))
    {
    }

    internal AgentRunLedger(string root)
    {
        _root = root;
    }

    public void Append(AgentRunLedgerEntry entry)
    {
        // Entries without a stream id are dropped, because the stream id names the file.
        if (string.IsNullOrWhiteSpace(entry.StreamId))
        {
            return;
        }

        try
        {
            // The folder is created on every append, so a removed logs folder comes back. Only I/O
            // and access errors are swallowed below.
            Directory.CreateDirectory(_root);
            var path = GetPath(entry.StreamId);
            lock (_locks.GetOrAdd(path, _ => new object()))
            {
                File.AppendAllText(path, JsonSerializer.Serialize(entry, JsonOptions) + Environment.NewLine);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The newest entries of the stream, oldest first; unreadable lines are skipped.</summary>
    public IReadOnlyList<AgentRunLedgerEntry> GetEntries(string streamId, int maxEntries = 500)
    {
        var path = string.IsNullOrWhiteSpace(streamId) ? null : GetPath(streamId);
        if (path is null || !File.Exists(path))
        {
            return Array.Empty<AgentRunLedgerEntry>();
        }

        string[] lines;
        lock (_locks.GetOrAdd(path, _ => new object()))
        {
            lines = File.ReadAllLines(path);
        }

        return lines.Select(line =>
            {
                try { return JsonSerializer.Deserialize<AgentRunLedgerEntry>(line, JsonOptions); }
                catch (JsonException) { return null; }
            })
            .OfType<AgentRunLedgerEntry>()
            .TakeLast(Math.Max(0, maxEntries))
            .ToArray();
    }

    private string GetPath(string streamId)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character that is invalid in a file name becomes '_', so "task/1" maps to
        // "task_1.jsonl". Two ids that differ only in such characters share one file.
        return Path.Combine(_root, new string(streamId.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()) + ".jsonl");
    }
}

/// <summary>Writes each entry to the durable ledger and to observability; reads come from the durable ledger.</summary>
public sealed class CompositeAgentRunLedger : IAgentRunLedger
{
    private readonly AgentRunLedger _durable;
    private readonly ObservabilityRunLedger _observability;

    public CompositeAgentRunLedger(AgentRunLedger durable, ObservabilityRunLedger observability)
    {
        _durable = durable;
        _observability = observability;
    }

    public void Append(AgentRunLedgerEntry entry)
    {
        // The durable write goes first and swallows its own I/O errors, so observability still
        // receives the entry when the file write fails.
        _durable.Append(entry);
        _observability.Append(entry);
    }

    public IReadOnlyList<AgentRunLedgerEntry> GetEntries(string streamId, int maxEntries = 500) => _durable.GetEntries(streamId, maxEntries);
}
