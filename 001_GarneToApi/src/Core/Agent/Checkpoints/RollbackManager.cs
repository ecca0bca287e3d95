/*
 * Keeps in-memory, per-task snapshots of file contents taken before the agent edits them, and uses
 * them to roll those files back. It also stores investigation checkpoint records as JSON files on
 * disk. CreateCheckpoint reads each existing file and stores its text and hash under the task id.
 * MarkAgentChangedFile then stamps the hash of the agent's written content onto the matching entry
 * of the latest snapshot. RollbackManager.Rollback reads that latest snapshot and restores only
 * entries that carry an agent hash and still match it, unless overwriting is allowed.
 * InvestigationCheckpointStore writes one JSON file per record under a folder keyed by workspace
 * and session, and its lookups walk the ids newest first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarneTo.Api.Core.Agent.ActionAwareness;
using GarneTo.Api.Core.Agent.Compression;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Patching;
using GarneTo.Api.Core.Agent.RepositoryAwareness;
using GarneTo.Api.Core.Agent.Runtime;
using GarneTo.Api.Core.Agent.Timeline;
using GarneTo.Api.Infrastructure.Persistence;

namespace GarneTo.Api.Core.Agent.Checkpoints;

public interface ICheckpointManager
{
    CheckpointSnapshot CreateCheckpoint(
        string taskId,
        IReadOnlyList<string> filePaths,
        bool workspaceIsDirty = false);

    CheckpointSnapshot? GetLatest(string taskId);
    /// <summary>
    /// This default covers implementations that keep only one snapshot: it wraps GetLatest,
    /// returning an empty array or a one-element array, never older snapshots.
    /// </summary>
    IReadOnlyList<CheckpointSnapshot> GetAll(string taskId)
    {
        var snapshot = GetLatest(taskId);
        return snapshot is null ? Array.Empty<CheckpointSnapshot>() : new[] { snapshot };
    }

    /// <summary>
    /// Must follow both CreateCheckpoint and the agent's write. Rollback treats an entry without an
    /// agent hash as not agent-changed and never restores it.
    /// </summary>
    void MarkAgentChangedFile(
        string taskId,
        string filePath,
        string currentContentAfterAgentChange);
}

/// <summary>
/// Snapshots live only in this instance's dictionary, so each CreateCheckpoint call for a task
/// appends one more and earlier ones stay reachable through GetAll.
/// </summary>
public sealed class CheckpointManager : ICheckpointManager
{
    /// <summary>
    /// Task ids match case-insensitively. Each list is also the lock object that CreateCheckpoint,
    /// GetLatest and GetAll take before touching it.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<CheckpointSnapshot>> _snapshots =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly IContentHashService _hashService;
    private readonly IAgentRuntimeStore _runtimeStore;
    private readonly IAgentTimelineService _timelineService;

    /// <summary>
    /// Each missing dependency falls back to a new default instance, so a manager built without
    /// arguments records into its own runtime store and timeline service.
    /// </summary>
    public CheckpointManager(
        IContentHashService? hashService = null,
        IAgentRuntimeStore? runtimeStore = null,
        IAgentTimelineService? timelineService = null)
    {
        _hashService = hashService ?? new ContentHashService();
        _runtimeStore = runtimeStore ?? new AgentRuntimeStore();
        _timelineService = timelineService ?? new AgentTimelineService(null);
    }

    /// <summary>
    /// Paths are deduplicated case-insensitively and paths absent at call time get no entry.
    /// Example: ["a.cs", "A.CS", "gone.cs"] with only a.cs on disk yields a single entry, for
    /// "a.cs". Existed is never set here, so every captured entry keeps its default of true.
    /// </summary>
    public CheckpointSnapshot CreateCheckpoint(
        string taskId,
        IReadOnlyList<string> filePaths,
        bool workspaceIsDirty = false)
    {
        var files = new List<CheckpointFileSnapshot>();

        foreach (var filePath in filePaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A path created later by the run has no entry, so rollback does nothing for it.
            if (!File.Exists(filePath))
                continue;

            // Read failures are not caught; they leave the method before anything is added to the
            // task's list.
            var content = File.ReadAllText(filePath);

            files.Add(new CheckpointFileSnapshot
            {
                Path = filePath,
                OriginalContent = content,
                OriginalHash = _hashService.Compute(content)
            });
        }

        var snapshot = new CheckpointSnapshot
        {
            TaskId = taskId,
            Files = files
        };

        // GetOrAdd may hand back a list other callers already hold, so the append happens under
        // the same lock the readers take.
        var list = _snapshots.GetOrAdd(taskId, _ => new List<CheckpointSnapshot>());
        lock (list)
        {
            list.Add(snapshot);
        }

        // The dirty flag only adds a warning observation; the checkpoint is stored either way.
        if (workspaceIsDirty)
        {
            _runtimeStore.RecordObservation(taskId, new AgentObservation
            {
                Type = "workspace_dirty_warning",
                Message = "Workspace is dirty before applying patch.",
                Source = "CheckpointManager"
            });
        }

        // The message counts captured files, not requested ones: three paths with one missing
        // reports "2 file(s)".
        _timelineService.Record(new AgentTimelineEvent
        {
            TaskId = taskId,
            Stage = "checkpoint_created",
            Type = AgentTimelineEventType.Stage,
            Status = AgentTimelineStatus.Running,
            Title = "Checkpoint Created",
            Message = $"Checkpoint created for {files.Count} file(s)."
        });

        return snapshot;
    }

    /// <summary>
    /// Returns the most recently appended snapshot, or null when the task was never checkpointed or
    /// its list is still empty.
    /// </summary>
    public CheckpointSnapshot? GetLatest(string taskId)
    {
        if (!_snapshots.TryGetValue(taskId, out var snapshot))
        {
            return null;
        }

        // The returned object is the stored snapshot itself, which is why MarkAgentChangedFile can
        // change its entries in place.
        lock (snapshot)
        {
            return snapshot.LastOrDefault();
        }
    }

    public IReadOnlyList<CheckpointSnapshot> GetAll(string taskId)
    {
        if (!_snapshots.TryGetValue(taskId, out var snapshot))
        {
            return Array.Empty<CheckpointSnapshot>();
        }

        lock (snapshot)
        {
            // ToArray copies under the lock, so callers get a stable oldest-first list even while
            // new checkpoints are appended.
            return snapshot.ToArray();
        }
    }

    /// <summary>
    /// Looks only at the latest snapshot and returns without effect when there is none or the path
    /// has no entry. Paths match by case-insensitive string equality only, so "./src/a.cs" does not
    /// match "src/a.cs". A repeat call overwrites the hash, so the last call wins.
    /// </summary>
    public void MarkAgentChangedFile(
        string taskId,
        string filePath,
        string currentContentAfterAgentChange)
    {
        var snapshot = GetLatest(taskId);

        var file = snapshot?.Files.FirstOrDefault(f =>
            string.Equals(f.Path, filePath, StringComparison.OrdinalIgnoreCase));

        if (file is null)
            return;

        // Null content is hashed as an empty string, so the entry still counts as agent-changed.
        file.AgentAppliedHash = _hashService.Compute(currentContentAfterAgentChange ?? string.Empty);
    }
}

/// <summary>
/// Id and creation time are set once, when the object is constructed.
/// </summary>
public sealed class CheckpointSnapshot
{
    public string CheckpointId { get; init; } = Guid.NewGuid().ToString("N");
    public string TaskId { get; init; } = string.Empty;
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public List<CheckpointFileSnapshot> Files { get; init; } = new();
}

/// <summary>
/// AgentAppliedHash is the only settable member. Null or blank means the agent has not marked this
/// file, and rollback skips it.
/// </summary>
public sealed class CheckpointFileSnapshot
{
    public string Path { get; init; } = string.Empty;

    public string OriginalContent { get; init; } = string.Empty;

    public string OriginalHash { get; init; } = string.Empty;

    public string? AgentAppliedHash { get; set; }

    /// <summary>False for a file the run created: rollback removes it.</summary>
    public bool Existed { get; init; } = true;
}

/// <summary>
/// Every skip path adds exactly one reason, so SkippedReasons.Count always equals SkippedFiles.
/// </summary>
public sealed class RollbackResult
{
    public int RestoredFiles { get; init; }
    public int SkippedFiles { get; init; }
    public List<string> SkippedReasons { get; init; } = new();
}

/// <summary>
/// Persisted as camelCase JSON by InvestigationCheckpointStore, with CheckpointId used as the file
/// name. SavedAtUtc sets the newest-first order used by every lookup that walks ListCheckpointIds.
/// </summary>
public sealed class InvestigationCheckpointRecord
{
    public int SchemaVersion { get; init; } = 5;
    public string CheckpointId { get; init; } = Guid.NewGuid().ToString("N");
    public string SessionId { get; init; } = string.Empty;
    public string WorkspaceRoot { get; init; } = string.Empty;
    public string OriginalObjective { get; init; } = string.Empty;
    public string ContinuationObjective { get; init; } = string.Empty;
    public string? TargetPath { get; init; }
    public TaskType TaskType { get; init; } = TaskType.Generate;
    public InvestigationCheckpointStatus Status { get; init; } = InvestigationCheckpointStatus.PartialResumeAvailable;
    public int RemainingPasses { get; init; }
    public string? TerminationReason { get; init; }
    public DateTimeOffset SavedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public IReadOnlyList<string> ScopedFiles { get; init; } = Array.Empty<string>();
    public IReadOnlyList<CodeContextSection> RelevantSections { get; init; } = Array.Empty<CodeContextSection>();
    public LlmInvestigationResult Investigation { get; init; } = LlmInvestigationResult.Empty;
    public string? ParentCheckpointId { get; init; }
    public string BranchId { get; init; } = "main";
    public string? ObjectiveId { get; init; }
    public IReadOnlyList<string> VisitedPaths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> UnresolvedCoverageAreas { get; init; } = Array.Empty<string>();
    public string? FrontierSummary { get; init; }
    public string CompressionState { get; init; } = "none";
    public string? CompactExecutionSummary { get; init; }
    public DistilledKnowledgeState? DistilledKnowledge { get; init; }
    public string? ArchiveId { get; init; }
    public int ArchivedObservationCount { get; init; }
    public int DistilledFindingCount { get; init; }
    public AgentActionAwarenessState? ActionAwarenessState { get; init; }
    public AgentActionAwarenessSummary? ActionAwarenessSummary { get; init; }
    public AgentVerificationResult? LastVerificationResult { get; init; }
    public IReadOnlyList<string> CoveredArchitectureAreas { get; init; } = Array.Empty<string>();
    public string? RepositoryAreaPlanSummary { get; init; }
    public IReadOnlyList<InvestigationAreaCoverageEntry>? AreaCoverageEntries { get; init; }
    public string? RepositorySnapshotSummary { get; init; }
}

public interface IInvestigationCheckpointStore
{
    void Save(InvestigationCheckpointRecord record);
    InvestigationCheckpointRecord? TryGetLatest(string sessionId, string workspaceRoot);
    InvestigationCheckpointRecord? TryGetLatestResumable(string sessionId, string workspaceRoot);
    InvestigationCheckpointRecord? TryGetLatestByBranch(string sessionId, string workspaceRoot, string branchId);
    InvestigationCheckpointRecord? TryGetLatestByObjective(string sessionId, string workspaceRoot, string objectiveId);
    IReadOnlyList<string> ListCheckpointIds(string sessionId, string workspaceRoot);
    InvestigationCheckpointRecord? TryGetById(string sessionId, string workspaceRoot, string checkpointId);
    IReadOnlyList<CheckpointSummaryEntry> ListCheckpointSummaries(string sessionId, string workspaceRoot);
    /// <summary>
    /// Implementations that do not override this report no checkpoint for any workspace.
    /// </summary>
    InvestigationCheckpointRecord? TryGetLatestForWorkspace(string workspaceRoot) => null;
}

/// <summary>
/// Filled from full records by ListCheckpointSummaries, so building it still reads every checkpoint
/// file.
/// </summary>
public sealed class CheckpointSummaryEntry
{
    public string CheckpointId { get; init; } = string.Empty;
    public InvestigationCheckpointStatus Status { get; init; }
    public DateTimeOffset SavedAtUtc { get; init; }
    public string? TargetPath { get; init; }
    public int ScopedFileCount { get; init; }
    public string? CompactExecutionSummary { get; init; }
    public string? BranchId { get; init; }
}

/// <summary>
/// On-disk layout is &lt;local app data or temp&gt;/GarneTo/investigations/&lt;workspace
/// key&gt;/&lt;sanitized session&gt;/&lt;checkpointId&gt;.json. Locks are in-process only.
/// </summary>
public sealed class InvestigationCheckpointStore : IInvestigationCheckpointStore
{
    /// <summary>
    /// Lock objects are keyed by directory or file path string, matched case-insensitively.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _locks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Records without a session id or workspace root are dropped silently. Saving an id that
    /// already exists replaces its file.
    /// </summary>
    public void Save(InvestigationCheckpointRecord record)
    {
        if (string.IsNullOrWhiteSpace(record.SessionId) || string.IsNullOrWhiteSpace(record.WorkspaceRoot))
            return;

        var directory = GetCheckpointDirectory(record.SessionId, record.WorkspaceRoot);
        var filePath = Path.Combine(directory, $"{record.CheckpointId}.json");
        var gate = _locks.GetOrAdd(filePath, _ => new object());
        lock (gate)
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(filePath, JsonSerializer.Serialize(record, JsonOptions));
        }
    }

    public InvestigationCheckpointRecord? TryGetLatest(string sessionId, string workspaceRoot)
    {
        var checkpointIds = ListCheckpointIds(sessionId, workspaceRoot);
        if (checkpointIds.Count == 0)
        {
            return null;
        }

        // Ids arrive newest first, so index 0 is the latest by SavedAtUtc.
        return TryGetById(sessionId, workspaceRoot, checkpointIds[0]);
    }

    /// <summary>
    /// Deserializes records newest first until one has a status of PartialResumeAvailable or
    /// FreshContinuationNeeded; ids whose file is gone are skipped.
    /// </summary>
    public InvestigationCheckpointRecord? TryGetLatestResumable(string sessionId, string workspaceRoot)
    {
        var checkpointIds = ListCheckpointIds(sessionId, workspaceRoot);
        foreach (var checkpointId in checkpointIds)
        {
            var record = TryGetById(sessionId, workspaceRoot, checkpointId);
            if (record is null)
            {
                continue;
            }

            if (record.Status is InvestigationCheckpointStatus.PartialResumeAvailable
                or InvestigationCheckpointStatus.FreshContinuationNeeded)
            {
                return record;
            }
        }

        return null;
    }

    /// <summary>
    /// Scans every session folder under the workspace, ignoring files that cannot be read or
    /// parsed. It keeps the record with the greatest SavedAtUtc among those carrying a reasoning
    /// state. On equal times the first file enumerated wins.
    /// </summary>
    public InvestigationCheckpointRecord? TryGetLatestForWorkspace(string workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot)) return null;

        var workspaceDir = GetWorkspaceCheckpointDirectory(workspaceRoot);
        if (!Directory.Exists(workspaceDir)) return null;

        InvestigationCheckpointRecord? latest = null;
        foreach (var file in Directory.EnumerateFiles(workspaceDir, "*.json", SearchOption.AllDirectories))
        {
            try
            {
                var record = JsonSerializer.Deserialize<InvestigationCheckpointRecord>(
                    File.ReadAllText(file), JsonOptions);
                // Skips both a file containing JSON null and a record saved without a reasoning
                // state.
                if (record?.Investigation.ReasoningState is null) continue;
                if (latest is null || record.SavedAtUtc > latest.SavedAtUtc)
                    latest = record;
            }
            catch (JsonException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        return latest;
    }

    /// <summary>
    /// Branch ids compare case-insensitively. A file lacking a branchId property deserializes with
    /// the initializer value "main", so it matches a "main" lookup.
    /// </summary>
    public InvestigationCheckpointRecord? TryGetLatestByBranch(string sessionId, string workspaceRoot, string branchId)
    {
        var checkpointIds = ListCheckpointIds(sessionId, workspaceRoot);
        foreach (var checkpointId in checkpointIds)
        {
            var record = TryGetById(sessionId, workspaceRoot, checkpointId);
            if (record is not null && string.Equals(record.BranchId, branchId, StringComparison.OrdinalIgnoreCase))
            {
                return record;
            }
        }

        return null;
    }

    /// <summary>
    /// string.Equals treats two nulls as equal, so a null objectiveId matches the newest record
    /// saved without an objective.
    /// </summary>
    public InvestigationCheckpointRecord? TryGetLatestByObjective(string sessionId, string workspaceRoot, string objectiveId)
    {
        var checkpointIds = ListCheckpointIds(sessionId, workspaceRoot);
        foreach (var checkpointId in checkpointIds)
        {
            var record = TryGetById(sessionId, workspaceRoot, checkpointId);
            if (record is not null && string.Equals(record.ObjectiveId, objectiveId, StringComparison.OrdinalIgnoreCase))
            {
                return record;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads and parses every file just to get its SavedAtUtc, falling back to the file's last
    /// write time when parsing fails. Ties sort by id descending: with equal times, "abd" comes
    /// before "abc".
    /// </summary>
    public IReadOnlyList<string> ListCheckpointIds(string sessionId, string workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return Array.Empty<string>();
        }

        var directory = GetCheckpointDirectory(sessionId, workspaceRoot);
        if (!Directory.Exists(directory))
        {
            return Array.Empty<string>();
        }

        var gate = _locks.GetOrAdd(directory, _ => new object());
        lock (gate)
        {
            var files = Directory.GetFiles(directory, "*.json");
            return files
                .Select(file =>
                {
                    var id = Path.GetFileNameWithoutExtension(file);
                    var savedAt = TryReadSavedAtUtc(file) ?? File.GetLastWriteTimeUtc(file);
                    return (Id: id, SavedAtUtc: savedAt);
                })
                .OrderByDescending(entry => entry.SavedAtUtc)
                .ThenByDescending(entry => entry.Id, StringComparer.OrdinalIgnoreCase)
                .Select(entry => entry.Id)
                .ToArray();
        }
    }

    /// <summary>
    /// The id becomes the file name unchanged. Unlike TryGetLatestForWorkspace, parse and read
    /// errors propagate to the caller here.
    /// </summary>
    public InvestigationCheckpointRecord? TryGetById(string sessionId, string workspaceRoot, string checkpointId)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(checkpointId))
        {
            return null;
        }

        var directory = GetCheckpointDirectory(sessionId, workspaceRoot);
        var filePath = Path.Combine(directory, $"{checkpointId}.json");
        if (!File.Exists(filePath))
        {
            return null;
        }

        var gate = _locks.GetOrAdd(filePath, _ => new object());
        lock (gate)
        {
            var json = File.ReadAllText(filePath);
            return JsonSerializer.Deserialize<InvestigationCheckpointRecord>(json, JsonOptions);
        }
    }

    public IReadOnlyList<CheckpointSummaryEntry> ListCheckpointSummaries(string sessionId, string workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return Array.Empty<CheckpointSummaryEntry>();
        }

        var ids = ListCheckpointIds(sessionId, workspaceRoot);
        if (ids.Count == 0)
        {
            return Array.Empty<CheckpointSummaryEntry>();
        }

        var result = new List<CheckpointSummaryEntry>(ids.Count);
        foreach (var id in ids)
        {
            var record = TryGetById(sessionId, workspaceRoot, id);
            // A file removed between listing and reading is left out, so the result can be shorter
            // than the id list.
            if (record is null) continue;
            result.Add(new CheckpointSummaryEntry
            {
                CheckpointId = record.CheckpointId,
                Status = record.Status,
                SavedAtUtc = record.SavedAtUtc,
                TargetPath = record.TargetPath,
                ScopedFileCount = record.ScopedFiles.Count,
                CompactExecutionSummary = record.CompactExecutionSummary,
                BranchId = record.BranchId
            });
        }

        return result;
    }

    private static string GetCheckpointDirectory(string sessionId, string workspaceRoot)
    {
        var sanitizedSession = SanitizeSessionId(sessionId);
        return Path.Combine(GetWorkspaceCheckpointDirectory(workspaceRoot), sanitizedSession);
    }

    /// <summary>
    /// GetFullPath resolves a relative root against the current directory, so "." and that
    /// directory's absolute path share one folder. A blank local app data path falls back to the
    /// temp folder.
    /// </summary>
    private static string GetWorkspaceCheckpointDirectory(string workspaceRoot)
    {
        var fullWorkspace = Path.GetFullPath(workspaceRoot);
        var localAppData = WorkerDataPaths.LocalApplicationData();
        if (string.IsNullOrWhiteSpace(localAppData))
        {
            localAppData = Path.GetTempPath();
        }

        return Path.Combine(localAppData, "GarneTo", "investigations", WorkspaceKey(fullWorkspace));
    }

    /// <summary>
    /// Converts backslashes to slashes, trims trailing slashes and lowercases before hashing.
    /// "C:\Repo\" and "c:/repo" therefore get the same key: the first 16 hex characters of the
    /// SHA-256 digest, in lowercase.
    /// </summary>
    private static string WorkspaceKey(string workspaceRoot)
    {
        var normalized = workspaceRoot.Replace('\\', '/').TrimEnd('/');
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized.ToLowerInvariant()));
        return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Swallows every exception and returns null, which makes ListCheckpointIds use the file time
    /// instead.
    /// </summary>
    private static DateTimeOffset? TryReadSavedAtUtc(string path)
    {
        try
        {
            var json = File.ReadAllText(path);
            var record = JsonSerializer.Deserialize<InvestigationCheckpointRecord>(json, JsonOptions);
            return record?.SavedAtUtc;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Replaces each invalid file-name character with an underscore while keeping the length. "a/b"
    /// becomes "a_b", so those two session ids share one folder.
    /// </summary>
    private static string SanitizeSessionId(string sessionId)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        var chars = new char[sessionId.Length];
        var count = 0;
        foreach (var c in sessionId)
        {
            chars[count++] = invalid.Contains(c) ? '_' : c;
        }

        return new string(chars, 0, count);
    }

    /// <summary>
    /// Web defaults write camelCase property names; case-insensitive matching lets differently
    /// cased JSON still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
}

public sealed class RollbackManager : IRollbackManager
{
    private readonly ICheckpointManager _checkpointManager;
    private readonly IContentHashService _hashService;
    private readonly IAgentRuntimeStore _runtimeStore;
    private readonly IAgentTimelineService _timelineService;

    public RollbackManager(
        ICheckpointManager checkpointManager,
        IContentHashService? hashService = null,
        IAgentRuntimeStore? runtimeStore = null,
        IAgentTimelineService? timelineService = null)
    {
        _checkpointManager = checkpointManager;
        _hashService = hashService ?? new ContentHashService();
        _runtimeStore = runtimeStore ?? new AgentRuntimeStore();
        _timelineService = timelineService ?? new AgentTimelineService(null);
    }

    /// <summary>
    /// Throws when the task has no checkpoint, and uses only the latest snapshot. Per entry: a
    /// missing file is skipped. A file with an agent hash that no longer matches is skipped unless
    /// overwriting is allowed. A file with no agent hash is always skipped. Everything else is
    /// restored. Example: the agent writes a.cs and marks hash H, then the user edits it; the
    /// current hash is no longer H, so a.cs is skipped unless allowOverwriteUserModifiedFiles is
    /// true.
    /// </summary>
    public RollbackResult Rollback(
        string taskId,
        bool allowOverwriteUserModifiedFiles = false)
    {
        var snapshot = _checkpointManager.GetLatest(taskId)
            ?? throw new InvalidOperationException($"No checkpoint found for task '{taskId}'.");

        var restoredFiles = 0;
        var skippedFiles = 0;
        var skippedReasons = new List<string>();

        foreach (var file in snapshot.Files)
        {
            // Runs before the Existed branch, so a file deleted since the checkpoint is counted as
            // skipped and never recreated.
            if (!File.Exists(file.Path))
            {
                skippedFiles++;
                skippedReasons.Add($"Missing file: {file.Path}");
                continue;
            }

            var currentContent = File.ReadAllText(file.Path);
            var currentHash = _hashService.Compute(currentContent);

            // Case-insensitive comparison makes hex digests match regardless of letter case.
            if (!string.IsNullOrWhiteSpace(file.AgentAppliedHash) &&
                !allowOverwriteUserModifiedFiles &&
                !string.Equals(currentHash, file.AgentAppliedHash, StringComparison.OrdinalIgnoreCase))
            {
                skippedFiles++;
                skippedReasons.Add($"User-modified file skipped without approval: {file.Path}");
                _runtimeStore.RecordObservation(taskId, new AgentObservation
                {
                    Type = "rollback_skipped_user_modified",
                    Message = $"Rollback skipped user-modified file without approval: {file.Path}",
                    Source = "RollbackManager"
                });
                continue;
            }

            // The override flag does not reach this check, so unmarked files stay untouched even
            // with approval.
            if (string.IsNullOrWhiteSpace(file.AgentAppliedHash))
            {
                skippedFiles++;
                skippedReasons.Add($"Not agent-changed, rollback skipped: {file.Path}");
                continue;
            }

            // Restores the content captured at checkpoint time, or removes a file the run created
            // with the folders it alone fills; the snapshot is kept, so a second rollback applies
            // the same rules again.
            if (file.Existed) File.WriteAllText(file.Path, file.OriginalContent);
            else
            {
                File.Delete(file.Path);
                // Walks up from the file's folder, deleting each one while it is empty. For
                // new/sub/x.cs with nothing else inside, it removes sub, then new, and stops at
                // the first parent that still holds an entry.
                for (var folder = Path.GetDirectoryName(file.Path); folder is not null && !Directory.EnumerateFileSystemEntries(folder).Any(); folder = Path.GetDirectoryName(folder)) Directory.Delete(folder);
            }
            restoredFiles++;
        }

        // Recorded after the loop, so its counts match the returned result.
        _timelineService.Record(new AgentTimelineEvent
        {
            TaskId = taskId,
            Stage = "rollback_performed",
            Type = AgentTimelineEventType.Stage,
            Status = AgentTimelineStatus.Running,
            Title = "Rollback Performed",
            Message = $"Rollback restored {restoredFiles} file(s), skipped {skippedFiles}."
        });

        return new RollbackResult
        {
            RestoredFiles = restoredFiles,
            SkippedFiles = skippedFiles,
            SkippedReasons = skippedReasons
        };
    }
}
