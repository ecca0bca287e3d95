/*
 * Save, load and delete all find a record's file through PathFor, which hashes the session id with
 * SHA-256 into a 64-character lowercase hex name. Because that name cannot be turned back into the
 * id, listing reads every record and takes the id stored inside it. Saves go through a uniquely
 * named temporary file moved over the target.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Session;

namespace GarneTo.Api.Infrastructure.Persistence;

/// <summary>
/// Keeps each session's context record as one JSON file in session-context/ under the worker's
/// data folder, named by a hash of the scoped session id so any id makes a safe file name.
/// </summary>
public sealed class FileSessionContextStore(string? rootDirectory = null) : ISessionContextStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _root = rootDirectory ?? Path.Combine(WorkerDataPaths.DefaultDataDirectory(), "session-context");

    public async Task SaveAsync(SessionContextRecord record, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        // A blank id is refused here, though loads and deletes accept any string.
        ArgumentException.ThrowIfNullOrWhiteSpace(record.SessionId);
        Directory.CreateDirectory(_root);
        var path = PathFor(record.SessionId);
        var temporary = path + "." + Guid.NewGuid().ToString("n") + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(record, Json), cancellationToken).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    public async Task<SessionContextRecord?> LoadAsync(string scopedSessionId, CancellationToken cancellationToken = default)
    {
        var path = PathFor(scopedSessionId);
        return File.Exists(path)
            ? JsonSerializer.Deserialize<SessionContextRecord>(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false), Json)
            : null;
    }

    public Task DeleteAsync(string scopedSessionId, CancellationToken cancellationToken = default)
    {
        // File.Delete does not throw when the file is absent, so deleting an unknown session does
        // nothing.
        File.Delete(PathFor(scopedSessionId));
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<string>> ListSessionIdsAsync(CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(_root))
        {
            return Array.Empty<string>();
        }

        var ids = new List<string>();
        foreach (var file in Directory.EnumerateFiles(_root, "*.json"))
        {
            var record = JsonSerializer.Deserialize<SessionContextRecord>(await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false), Json);
            // Records without a session id are skipped; the list follows the folder's enumeration
            // order, not any sort.
            if (!string.IsNullOrWhiteSpace(record?.SessionId))
            {
                ids.Add(record.SessionId);
            }
        }

        return ids;
    }

    /// <summary>
    /// A null id hashes as the empty string.
    /// </summary>
    private string PathFor(string scopedSessionId)
        => Path.Combine(_root, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(scopedSessionId ?? string.Empty))) + ".json");
}
