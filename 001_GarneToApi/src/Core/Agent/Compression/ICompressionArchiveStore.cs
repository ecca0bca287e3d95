using GarneTo.Api.Core.Agent.Checkpoints;

namespace GarneTo.Api.Core.Agent.Compression;

public interface ICompressionArchiveStore
{
    /// <summary>
    /// Writes one archive from the request and returns its manifest.
    /// </summary>
    Task<CompressionArchiveManifest> SaveAsync(
        CompressionArchiveWriteRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when no archive can be loaded for this id, so callers must handle a missing
    /// archive.
    /// </summary>
    Task<CompressionArchivePayload?> TryLoadAsync(
        string archiveId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes every archive belonging to a session. Returns the archive
    /// count actually deleted.
    /// </summary>
    Task<int> DeleteBySessionAsync(
        string sessionId,
        CancellationToken cancellationToken = default);
}
