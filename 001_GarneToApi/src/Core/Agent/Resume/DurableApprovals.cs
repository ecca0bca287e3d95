/*
 * Persists approval decisions per task as JSON Lines files and mirrors each decision into the run
 * ledger. RecordDecision builds a record, appends it under a per-file lock, then writes the ledger
 * entry even if the file write failed. GetRecords reads the same file back through the same
 * GetPath naming, sorted by creation time. The null store discards decisions.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.RunLedger;
using GarneTo.Api.Infrastructure.Storage;

namespace GarneTo.Api.Core.Agent.Resume;

public sealed class NullApprovalDurabilityStore : IApprovalDurabilityStore
{
    public static readonly NullApprovalDurabilityStore Instance = new();

    private NullApprovalDurabilityStore()
    {
    }

    public void RecordDecision(
        string taskId,
        string? approvalId,
        string decision,
        IReadOnlyList<PendingApprovalPatch> patches,
        string? message = null)
    {
    }

    public IReadOnlyList<DurableApprovalRecord> GetRecords(string? taskId)
    {
        return Array.Empty<DurableApprovalRecord>();
    }
}

/// <summary>
/// One line of an approval file. CreatedAtUtc defaults to construction time and is reused as the
/// matching ledger entry's timestamp.
/// </summary>
public sealed class DurableApprovalRecord
{
    public string RecordId { get; init; } = Guid.NewGuid().ToString("N");

    public string TaskId { get; init; } = string.Empty;

    public string ApprovalId { get; init; } = string.Empty;

    public string Decision { get; init; } = string.Empty;

    public IReadOnlyList<string> TargetPaths { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> PatchIds { get; init; } = Array.Empty<string>();

    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public string? Message { get; init; }
}

public sealed class ApprovalDurabilityStore : IApprovalDurabilityStore
{
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively; both directions share these
    /// options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _approvalRoot;
    private readonly IAgentRunLedger _runLedger;
    private readonly ILogger<ApprovalDurabilityStore> _logger;
    /// <summary>
    /// One lock object per file path, compared ignoring case, so appends through this instance to
    /// the same file don't interleave.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _locks = new(StringComparer.OrdinalIgnoreCase);

    public ApprovalDurabilityStore(
        IHostEnvironment environment,
        IAgentRunLedger runLedger,
        ILogger<ApprovalDurabilityStore> logger)
    {
        _approvalRoot = WorkerStoragePaths.LogsSubdirectory(environment.ContentRootPath, "approvals");
        _runLedger = runLedger;
        _logger = logger;
    }

    public void RecordDecision(
        string taskId,
        string? approvalId,
        string decision,
        IReadOnlyList<PendingApprovalPatch> patches,
        string? message = null)
    {
        // A blank task id writes no file line and no ledger entry.
        if (string.IsNullOrWhiteSpace(taskId))
        {
            return;
        }

        // Blank entries are dropped and duplicates removed ignoring case, keeping the first:
        // targets [a.cs, A.cs, ""] become [a.cs].
        var record = new DurableApprovalRecord
        {
            TaskId = taskId,
            ApprovalId = approvalId ?? string.Empty,
            Decision = decision,
            Message = message,
            TargetPaths = patches
                .Select(patch => patch.TargetPath)
                .Where(static path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            PatchIds = patches
                .Select(patch => patch.PatchId)
                .Where(static id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()
        };

        try
        {
            // Directory and write errors are logged rather than thrown, so the ledger append below
            // still runs.
            Directory.CreateDirectory(_approvalRoot);
            var path = GetPath(taskId);
            var gate = _locks.GetOrAdd(path, _ => new object());
            lock (gate)
            {
                File.AppendAllText(path, JsonSerializer.Serialize(record, JsonOptions) + Environment.NewLine);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist approval decision. taskId={TaskId} approvalId={ApprovalId}", taskId, approvalId ?? "<none>");
        }

        // The decision becomes both event type and status. A "denied" decision is therefore what
        // BuildResumeHints later reports as a blocked event. Patch ids are comma-joined and a
        // missing approval id is stored as empty.
        _runLedger.Append(new AgentRunLedgerEntry
        {
            StreamId = taskId,
            TaskId = taskId,
            Source = "approval",
            EventType = decision,
            Status = decision,
            Message = message,
            Scope = record.TargetPaths,
            Metadata = new Dictionary<string, string>
            {
                ["approvalId"] = record.ApprovalId,
                ["patchIds"] = string.Join(",", record.PatchIds)
            },
            CreatedAtUtc = record.CreatedAtUtc
        });
    }

    public IReadOnlyList<DurableApprovalRecord> GetRecords(string? taskId)
    {
        if (string.IsNullOrWhiteSpace(taskId))
        {
            return Array.Empty<DurableApprovalRecord>();
        }

        var path = GetPath(taskId);
        if (!File.Exists(path))
        {
            return Array.Empty<DurableApprovalRecord>();
        }

        try
        {
            // Lines deserializing to null are dropped by OfType. Any exception, such as one
            // malformed line, returns an empty list for the whole file.
            return File.ReadLines(path)
                .Where(static line => !string.IsNullOrWhiteSpace(line))
                .Select(line => JsonSerializer.Deserialize<DurableApprovalRecord>(line, JsonOptions))
                .OfType<DurableApprovalRecord>()
                .OrderBy(static record => record.CreatedAtUtc)
                .ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load durable approval records. taskId={TaskId}", taskId);
            return Array.Empty<DurableApprovalRecord>();
        }
    }

    private string GetPath(string taskId)
    {
        return Path.Combine(_approvalRoot, Sanitize(taskId) + ".jsonl");
    }

    /// <summary>
    /// Characters invalid in a file name become underscores, so task id "a/b" maps to a_b.jsonl.
    /// </summary>
    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
    }
}
