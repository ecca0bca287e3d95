/*
 * Keeps a per-stream history of validation command runs and summarises it on request.
 * RecordCommand appends each execution as one JSON line to a .jsonl file named after the sanitised
 * stream id, then mirrors it into the agent run ledger. GetState reads that file back and folds it
 * into a summary. A blank stream id becomes "validation" on both paths, so writes and reads reach
 * the same file, and file errors are logged rather than thrown.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.RunLedger;
using GarneTo.Api.Infrastructure.Storage;

namespace GarneTo.Api.Core.Agent.Resume;

public sealed class ValidationStateStore : IValidationStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _validationRoot;
    private readonly IAgentRunLedger _runLedger;
    private readonly ILogger<ValidationStateStore> _logger;
    /// <summary>
    /// Holds one lock object per full file path, compared case-insensitively, so concurrent appends
    /// to one stream's file do not interleave while different streams write in parallel.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _locks = new(StringComparer.OrdinalIgnoreCase);

    public ValidationStateStore(
        IHostEnvironment environment,
        IAgentRunLedger runLedger,
        ILogger<ValidationStateStore> logger)
    {
        _validationRoot = WorkerStoragePaths.LogsSubdirectory(environment.ContentRootPath, "validation-state");
        _runLedger = runLedger;
        _logger = logger;
    }

    public void RecordCommand(string streamId, ValidationCommandExecution execution)
    {
        var safeStreamId = string.IsNullOrWhiteSpace(streamId) ? "validation" : streamId;
        try
        {
            Directory.CreateDirectory(_validationRoot);
            var path = GetPath(safeStreamId);
            var gate = _locks.GetOrAdd(path, _ => new object());
            lock (gate)
            {
                File.AppendAllText(path, JsonSerializer.Serialize(execution, JsonOptions) + Environment.NewLine);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist validation command state. streamId={StreamId}", safeStreamId);
        }

        // This runs even when the file write above failed, so the ledger can hold a command the
        // .jsonl history lacks. A zero exit code maps to "passed" and any other to "failed".
        _runLedger.Append(new AgentRunLedgerEntry
        {
            StreamId = safeStreamId,
            Source = "validation",
            EventType = execution.Tool,
            Status = execution.ExitCode == 0 ? "passed" : "failed",
            Message = execution.Command,
            Scope = string.IsNullOrWhiteSpace(execution.WorkingDirectory)
                ? Array.Empty<string>()
                : new[] { execution.WorkingDirectory },
            Metadata = new Dictionary<string, string>
            {
                ["exitCode"] = execution.ExitCode.ToString(),
                ["stderrTail"] = Truncate(execution.StdErr, 500)
            }
        });
    }

    public ValidationRunState GetState(string streamId)
    {
        var safeStreamId = string.IsNullOrWhiteSpace(streamId) ? "validation" : streamId;
        var commands = LoadCommands(safeStreamId);
        var failed = commands.Count(command => command.ExitCode != 0);
        // LastUpdatedUtc is the time of this query, not of the last recorded command.
        return new ValidationRunState
        {
            StreamId = safeStreamId,
            Status = commands.Count == 0 ? "not_started" : failed == 0 ? "passed" : "failed",
            CommandCount = commands.Count,
            FailedCommandCount = failed,
            RecentCommands = commands.TakeLast(20).ToArray(),
            LastUpdatedUtc = DateTimeOffset.UtcNow
        };
    }

    private IReadOnlyList<ValidationCommandExecution> LoadCommands(string streamId)
    {
        var path = GetPath(streamId);
        if (!File.Exists(path))
        {
            return Array.Empty<ValidationCommandExecution>();
        }

        try
        {
            // Deserialisation happens inside ToArray, so a single malformed line throws and the
            // whole history loads as empty. Lines that deserialise to null are dropped by OfType.
            return File.ReadLines(path)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => JsonSerializer.Deserialize<ValidationCommandExecution>(line, JsonOptions))
                .OfType<ValidationCommandExecution>()
                .ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load validation state. streamId={StreamId}", streamId);
            return Array.Empty<ValidationCommandExecution>();
        }
    }

    private string GetPath(string streamId)
    {
        return Path.Combine(_validationRoot, Sanitize(streamId) + ".jsonl");
    }

    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character that is illegal in a file name becomes '_', so on a platform where '/' is
        // illegal, "a/b" and "a_b" both map to a_b.jsonl.
        return new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
    }

    private static string Truncate(string value, int maxChars)
    {
        // Keeps the first maxChars characters. Null, empty or short input comes back unchanged.
        return string.IsNullOrEmpty(value) || value.Length <= maxChars
            ? value
            : value[..maxChars];
    }
}
