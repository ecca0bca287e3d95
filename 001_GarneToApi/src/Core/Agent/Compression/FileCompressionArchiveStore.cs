/*
 * Stores archived transcripts as one indented JSON file per archive in a single directory, and
 * reads them back or removes them. SaveAsync gives each archive a new id, builds a manifest with
 * counts and character totals, writes the payload, and returns the manifest. Callers keep the
 * manifest's ArchiveId, and TryLoadAsync uses it to find the file again. TryLoadAsync returns null
 * instead of throwing when a file is missing or cannot be read. DeleteBySessionAsync parses every
 * archive file to find the ones that belong to a session, and both constructors create the
 * directory up front.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Infrastructure.Storage;

namespace GarneTo.Api.Core.Agent.Compression;

/// <summary>
/// File-system implementation of <see cref="ICompressionArchiveStore"/>.
///
/// Archives are written to a <c>compression_archives</c> folder under the worker
/// storage root as JSON files named <c>{archiveId}.json</c>. Each file contains
/// the manifest, observations, and tool outputs of the archived transcript.
///
/// Files are never modified once written; they are only deleted per session.
/// </summary>
public sealed class FileCompressionArchiveStore : ICompressionArchiveStore
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively. Save, load and
    /// delete all share these options, so whatever is written can be read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _archiveRoot;
    private readonly ILogger<FileCompressionArchiveStore> _logger;

    public FileCompressionArchiveStore(ILogger<FileCompressionArchiveStore> logger)
    {
        // The production folder sits under the shared worker storage root. CreateDirectory does
        // nothing if the folder already exists.
        _archiveRoot = Path.Combine(WorkerStoragePaths.Root(), "compression_archives");
        _logger = logger;
        Directory.CreateDirectory(_archiveRoot);
    }

    /// <summary>
    /// Test constructor — writes archives to an explicit base directory.
    /// </summary>
    public FileCompressionArchiveStore(string archiveRoot, ILogger<FileCompressionArchiveStore> logger)
    {
        _archiveRoot = archiveRoot;
        _logger = logger;
        Directory.CreateDirectory(_archiveRoot);
    }

    public async Task<CompressionArchiveManifest> SaveAsync(
        CompressionArchiveWriteRequest request,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once here, and the token is also passed to the file write.
        cancellationToken.ThrowIfCancellationRequested();

        // The "N" format gives 32 hex digits with no hyphens, so the id works directly as a file
        // name. A fresh Guid on each call means one save never overwrites another.
        var archiveId = Guid.NewGuid().ToString("N");
        var archivePath = Path.Combine(_archiveRoot, $"{archiveId}.json");

        // Null entries add zero characters. ObservationCount still counts nulls and excludes tool
        // outputs. For example, observations ["abc", null] and tool outputs ["de"] give
        // ObservationCount 2 and TotalCharCount 5.
        var totalCharCount = 0;
        foreach (var obs in request.Observations)
        {
            totalCharCount += obs?.Length ?? 0;
        }
        foreach (var tool in request.ToolOutputs)
        {
            totalCharCount += tool?.Length ?? 0;
        }

        var payload = new CompressionArchivePayload
        {
            Manifest = new CompressionArchiveManifest
            {
                ArchiveId = archiveId,
                ArchivedAtUtc = DateTimeOffset.UtcNow,
                ObservationCount = request.Observations.Count,
                TotalCharCount = totalCharCount,
                SourceTaskId = request.TaskId,
                SourceSessionId = request.SessionId
            },
            Observations = request.Observations,
            ToolOutputs = request.ToolOutputs
        };

        var json = JsonSerializer.Serialize(payload, JsonOptions);
        await File.WriteAllTextAsync(archivePath, json, cancellationToken);

        _logger.LogInformation(
            "Archive saved. archiveId={ArchiveId} path={Path} observations={ObsCount} chars={CharCount}",
            archiveId, archivePath, request.Observations.Count, totalCharCount);

        return payload.Manifest;
    }

    public async Task<CompressionArchivePayload?> TryLoadAsync(
        string archiveId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The path is built the same way as in SaveAsync, so an id that SaveAsync returned maps
        // back to its file.
        var archivePath = Path.Combine(_archiveRoot, $"{archiveId}.json");
        if (!File.Exists(archivePath))
        {
            _logger.LogWarning(
                "Archive not found. archiveId={ArchiveId} path={Path}",
                archiveId, archivePath);
            return null;
        }

        // The catch turns every failure into null after logging it. This includes IO errors,
        // malformed JSON and cancellation during the read.
        try
        {
            var json = await File.ReadAllTextAsync(archivePath, cancellationToken);
            var payload = JsonSerializer.Deserialize<CompressionArchivePayload>(json, JsonOptions);

            // A file whose whole content is the JSON literal null deserializes to null instead of
            // throwing.
            if (payload is null)
            {
                _logger.LogWarning(
                    "Archive deserialization returned null. archiveId={ArchiveId}",
                    archiveId);
                return null;
            }

            _logger.LogInformation(
                "Archive loaded. archiveId={ArchiveId} observations={ObsCount}",
                archiveId, payload.Manifest.ObservationCount);

            return payload;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to load archive. archiveId={ArchiveId} path={Path}",
                archiveId, archivePath);
            return null;
        }
    }

    public async Task<int> DeleteBySessionAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        // A blank session id returns 0 without reading any files.
        if (string.IsNullOrWhiteSpace(sessionId) || !Directory.Exists(_archiveRoot))
        {
            return 0;
        }

        var deleted = 0;
        // Every top-level .json file is read and fully parsed just to check its session, so the
        // cost grows with the total number of archives.
        foreach (var archivePath in Directory.EnumerateFiles(_archiveRoot, "*.json", SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var json = await File.ReadAllTextAsync(archivePath, cancellationToken);
                var payload = JsonSerializer.Deserialize<CompressionArchivePayload>(json, JsonOptions);
                // The session match ignores case. A payload that deserializes to null has no
                // session and is skipped.
                if (!string.Equals(payload?.Manifest.SourceSessionId, sessionId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                File.Delete(archivePath);
                deleted++;
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Ignoring an unreadable archive while deleting session archives. path={Path}", archivePath);
            }
        }

        return deleted;
    }
}
