using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Persistence;

namespace GarneTo.Api.Core.Sdlc;
/// <summary>
/// The project Stage's file audit is a mirror of its conversation, never the
/// authority. Runtime continues to use the Worker conversation log. Writing
/// to a temporary copy isolates a partial mirror; promoting a complete mirror
/// is one atomic file rename. The next successful write repairs a failed
/// mirror by re-reading the file's last entry as its cursor and appending the
/// newer conversation entries.
/// </summary>
public static class ProjectConversationAudit
{
    /// <summary>
    /// Per-path in-process locks, keyed case-insensitively so the same path in different case
    /// shares one gate within a Worker.
    /// </summary>
    static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.OrdinalIgnoreCase);
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // path → (file length at last mirror, last mirrored entry id).
    // This lets the hot path confirm that the file is still intact with one
    // stat instead of rereading and deserialising it on every turn. A length
    // change (a peer Worker's write, manual truncation, failed mirror)
    // misses the cache and falls back to the exact last-line read.
    static readonly ConcurrentDictionary<string, (long Length, long Cursor)> Cursors = new(
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Entries are read from the log in pages of this size; a full page means more may follow.
    /// </summary>
    const int BatchSize = 5000;
    /// <summary>
    /// Files above 64 MiB are refused rather than loaded, so a runaway audit cannot exhaust memory.
    /// </summary>
    const long MaxAuditBytes = 64L * 1024 * 1024;

    /// <summary>Recognise a current project Stage without trusting its slug.</summary>
    public static ProjectConversationOwner? Find(string workspace, string key)
    {
        if (string.IsNullOrWhiteSpace(workspace) ||
            !Directory.Exists(Path.Combine(workspace, "sdlc"))) return null;
        var directory = Path.Combine(workspace, "sdlc");
        // A reparse point in place of the sdlc folder could redirect the scan elsewhere, so
        // ownership is not resolved through it.
        if (File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint)) return null;
        string[] children;
        try { children = Directory.GetDirectories(directory); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("Project conversation ownership directory is unavailable: {0}", ex.Message);
            return null;
        }

        var projectService = new SdlcProjectService(TimeProvider.System);
        var keys = new SessionContextKeyResolver();
        foreach (var child in children)
        {
            try
            {
                // Each project folder is skipped when it is a reparse point, for the same reason
                // as the parent folder.
                if (File.GetAttributes(child).HasFlag(FileAttributes.ReparsePoint)) continue;
                var project = projectService.Get(workspace, Path.GetFileName(child))?.Project;
                if (project is null) continue;
                // The owner is the stage whose resolved conversation key equals the given key, so
                // a folder name alone never decides ownership.
                foreach (var stage in project.Stages)
                    if (keys.Resolve($"sdlc-{project.Slug}-{stage.Key}", workspace) == key)
                        return new ProjectConversationOwner(Path.GetFullPath(workspace),
                            project.Slug, stage.Key);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or JsonException or SdlcProjectException or ArgumentException)
            {
                // One unreadable project is logged and skipped so the remaining projects can still
                // match.
                Trace.TraceWarning("Project conversation ownership could not be read: {0}",
                    ex.Message);
            }
        }
        return null;
    }

    /// <summary>Create or safely repair the whole AI-readable stage conversation.</summary>
    public static void Mirror(IConversationLog log,
        string key, ProjectConversationOwner owner)
    {
        var path = new SdlcProjectService(TimeProvider.System).StageConversationAuditPath(
            owner.WorkspaceRoot, owner.ProjectSlug, owner.StageKey);
        lock (Gates.GetOrAdd(path, static _ => new object()))
        {
            // Writes serialise across Worker processes through one
            // cooperative OS lock. The cursor cache is per-process, so
            // a peer's write (and its atomic-move replacement of the file)
            // changes the file's length — caught by the length check.
            var name = "GarneTo-chat-audit-" + Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(
                    OperatingSystem.IsWindows() ? path.ToUpperInvariant() : path)));
            // The mutex name is the SHA-256 hex of the path, upper-cased on Windows so case
            // variants of one path share the same OS lock.
            using var gate = new Mutex(false, name);
            var acquired = false;
            try
            {
                // An abandoned mutex is still owned by this thread once WaitOne throws, so the
                // write proceeds and the file repair logic handles any partial state.
                try { acquired = gate.WaitOne(TimeSpan.FromSeconds(5)); }
                catch (AbandonedMutexException) { acquired = true; }
                if (!acquired)
                    throw new IOException("Stage conversation audit is busy in another Worker.");
                // A missing file has length 0, which only matches a cached entry if that cache
                // also recorded 0.
                var length = File.Exists(path) ? new FileInfo(path).Length : 0;
                long cursor;
                // A cursor of 0 from an empty or missing file means the whole log is copied from
                // the start.
                if (!Cursors.TryGetValue(path, out var known) || known.Length != length)
                    cursor = ReadFile(path).LastOrDefault()?.EntryId ?? 0;
                else
                    cursor = known.Cursor;
                var recent = log.Read(key, cursor, BatchSize);
                // With nothing newer than the cursor the file is left untouched, so repeated calls
                // are cheap.
                if (recent.Count == 0) return;
                var temp = $"{path}.{Guid.NewGuid():N}.tmp";
                try
                {
                    // The existing file is copied first so the temp file holds the full history
                    // before new entries are appended to it.
                    if (File.Exists(path)) File.Copy(path, temp);
                    using (var output = new StreamWriter(temp, append: true))
                    {
                        while (true)
                        {
                            foreach (var entry in recent)
                            {
                                output.WriteLine(JsonSerializer.Serialize(entry, Json));
                                cursor = entry.EntryId;
                            }
                            // A short page ends the loop; a page of exactly BatchSize triggers one
                            // more read, which may return empty.
                            if (recent.Count < BatchSize) break;
                            recent = log.Read(key, cursor, BatchSize);
                        }
                        output.Flush();
                    }
                    // Replacing by rename means readers see either the old file or the complete
                    // new one, never a half-written file.
                    File.Move(temp, path, overwrite: true);
                    // The cached length is taken after the move so the next call's stat matches
                    // only if no one else has written since.
                    Cursors[path] = (new FileInfo(path).Length, cursor);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            finally { if (acquired) gate.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// Rebuild a managed Worker conversation from its project file.
    /// Restore merges rather than declaring the file authority: entries
    /// already in the managed log stay in place and only file entries newer
    /// than the log's last entry are appended.
    /// </summary>
    public static void Restore(IConversationLog log,
        string workspace, string slug, string stageKey)
    {
        var path = new SdlcProjectService(TimeProvider.System).StageConversationAuditPath(
            workspace, slug, stageKey);
        var conversationKey = new SessionContextKeyResolver()
            .Resolve($"sdlc-{slug}-{stageKey}", workspace);
        IReadOnlyList<ConversationEntry> file;
        // The in-process gate only keeps this read from overlapping a Mirror in this Worker;
        // ReadFile's share flags tolerate writers in other processes.
        lock (Gates.GetOrAdd(path, static _ => new object()))
            file = ReadFile(path);

        long cursor = 0;
        IReadOnlyList<ConversationEntry> existing;
        // Pages through the whole managed log to find its last entry id; an empty log leaves the
        // cursor at 0.
        do
        {
            existing = log.Read(conversationKey, cursor, BatchSize);
            if (existing.Count == 0) break;
            cursor = existing[^1].EntryId;
        } while (existing.Count >= BatchSize);

        // Only file entries newer than the log's last id are appended, so entries already in the
        // log are never duplicated or reordered.
        foreach (var entry in file.Where(entry => entry.EntryId > cursor)) log.Append(
            new ConversationEntryDraft(conversationKey, entry.Kind, entry.Role,
                entry.Content, entry.TaskId, entry.AtUtc,
                entry.IdempotencyKey ?? $"project-import:{entry.EntryId}",
                entry.Payload, $"sdlc-{slug}-{stageKey}",
                workspace, null));
    }

    /// <summary>
    /// Read one complete file synchronously and describe corruption with a
    /// project-safe message.
    /// </summary>
    public static IReadOnlyList<ConversationEntry> ReadFile(string path)
    {
        if (!File.Exists(path)) return [];
        if (new FileInfo(path).Length > MaxAuditBytes)
            throw new SdlcProjectException(
                "Stage conversation audit is too large to load automatically.");
        var entries = new List<ConversationEntry>();
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        using var reader = new StreamReader(input);
        while (reader.ReadLine() is { } line)
        {
            // Blank lines, such as a trailing newline, are ignored rather than treated as corrupt.
            if (string.IsNullOrWhiteSpace(line)) continue;
            ConversationEntry entry;
            try
            {
                entry = JsonSerializer.Deserialize<ConversationEntry>(line, Json) ??
                    throw new SdlcProjectException(
                        "Stage conversation audit contains an invalid entry.");
            }
            catch (JsonException)
            {
                throw new SdlcProjectException(
                    "Stage conversation audit contains invalid JSON. The Worker database is unchanged.");
            }
            // Ids must strictly increase from above 0; the last id is then a valid cursor for
            // Mirror and Restore.
            if (entry.EntryId <= (entries.LastOrDefault()?.EntryId ?? 0))
                throw new SdlcProjectException(
                    "Stage conversation audit entries are out of order.");
            entries.Add(entry);
        }
        return entries;
    }
}
/// <summary>
/// Adapts <see cref="ProjectConversationAudit"/> to <c>IConversationMirror</c>,
/// reporting project audit failures as <see cref="IOException"/>. The cursor
/// probe in <see cref="ProjectConversationAudit.Mirror"/> makes a repeated
/// per-turn call idempotent.
/// </summary>
public sealed class ProjectConversationMirror : IConversationMirror
{
    public ProjectConversationOwner? Find(string workspaceRoot, string conversationKey) =>
        ProjectConversationAudit.Find(workspaceRoot, conversationKey);

    public void Mirror(IConversationLog log, string conversationKey, ProjectConversationOwner owner)
    {
        // Project errors are rethrown as IOException so callers of the mirror interface handle a
        // single failure type.
        try { ProjectConversationAudit.Mirror(log, conversationKey, owner); }
        catch (SdlcProjectException ex) { throw new IOException(ex.Message, ex); }
    }
}
