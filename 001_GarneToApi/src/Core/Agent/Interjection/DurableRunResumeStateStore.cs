/*
 * Keeps run resume snapshots in an in-memory store and mirrors each one to a JSON file inside its
 * workspace so that a later process can read it again. Save writes to memory first and then to
 * disk. TryGet tries memory first and reads the file only on a miss, accepting it only when it
 * belongs to the asking session. Clear empties memory and deletes the file only if that session
 * owns it. Disk failures are logged as warnings and swallowed, so callers only ever see a missing
 * snapshot.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace GarneTo.Api.Core.Agent.Interjection;

public sealed class DurableRunResumeStateStore : IRunResumeStateStore
{
    private const string FileName = "run-resume.json";
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, and the same options
    /// are used for writing and for both reads so the file round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly ILogger<DurableRunResumeStateStore>? _logger;
    /// <summary>
    /// This in-memory store is checked before disk, and its hits are returned without reading the
    /// file.
    /// </summary>
    private readonly RunResumeStateStore _memory = new();

    public DurableRunResumeStateStore(ILogger<DurableRunResumeStateStore>? logger = null)
    {
        _logger = logger;
    }

    public void Save(RunResumeState state)
    {
        _memory.Save(state);
        // Memory is updated even without a workspace; only states that carry a workspace root get
        // a file.
        if (state is null || string.IsNullOrWhiteSpace(state.WorkspaceRoot))
        {
            return;
        }

        try
        {
            var path = PathFor(state.WorkspaceRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The whole file is overwritten, so a workspace holds one snapshot and a later save
            // from another session replaces it; UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(path, JsonSerializer.Serialize(state, JsonOptions), new System.Text.UTF8Encoding(false));
        }
        catch (Exception exception)
        {
            // A resume snapshot is only an anchor; failing to persist it must never stop the run itself.
            _logger?.LogWarning(exception, "Could not persist run resume state; it will not survive a restart.");
        }
    }

    public RunResumeState? TryGet(string sessionId, string workspaceRoot)
    {
        var cached = _memory.TryGet(sessionId, workspaceRoot);
        // With a blank workspace there is no file to consult, so the memory result, possibly null,
        // is final.
        if (cached is not null || string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return cached;
        }

        try
        {
            var path = PathFor(workspaceRoot);
            if (!File.Exists(path))
            {
                return null;
            }

            // Malformed JSON throws and falls to the catch, which returns null; session ids are
            // compared after trimming and ignoring case, so " Ab1 " matches "ab1"; a disk hit is
            // not copied back into memory.
            var state = JsonSerializer.Deserialize<RunResumeState>(File.ReadAllText(path), JsonOptions);
            // A corrupt or empty file must read as absent rather than resurrecting a half-built resume,
            // and so must a snapshot that belongs to another session in the same workspace.
            return state is null
                || string.IsNullOrWhiteSpace(state.Phase)
                || !string.Equals(state.SessionId?.Trim(), sessionId?.Trim(), StringComparison.OrdinalIgnoreCase)
                ? null
                : state;
        }
        catch (Exception exception)
        {
            _logger?.LogWarning(exception, "Could not read run resume state; continuing without it.");
            return null;
        }
    }

    public void Clear(string sessionId, string workspaceRoot)
    {
        _memory.Clear(sessionId, workspaceRoot);
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return;
        }

        try
        {
            var path = PathFor(workspaceRoot);
            // The ownership check keeps one session's Clear from deleting a snapshot that another
            // session wrote to the same workspace.
            if (File.Exists(path) && IsOwnedBy(path, sessionId))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception)
        {
            _logger?.LogWarning(exception, "Could not clear run resume state at {Workspace}.", workspaceRoot);
        }
    }

    /// <summary>
    /// For example, " /work/app " becomes "/work/app/.garneto/run-resume.json".
    /// </summary>
    private static string PathFor(string workspaceRoot)
        => Path.Combine(workspaceRoot.Trim(), ".garneto", FileName);

    // A file that cannot be parsed has no owner and may be removed by any session.
    private static bool IsOwnedBy(string path, string sessionId)
    {
        try
        {
            var state = JsonSerializer.Deserialize<RunResumeState>(File.ReadAllText(path), JsonOptions);
            // A file holding the JSON literal null deserializes to null and counts as owned, while
            // I/O errors are not caught here and reach Clear's handler.
            return state is null || string.Equals(state.SessionId?.Trim(), sessionId?.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return true;
        }
    }
}
