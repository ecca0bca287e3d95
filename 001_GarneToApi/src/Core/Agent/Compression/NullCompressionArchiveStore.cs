/*
 * An ICompressionArchiveStore that keeps nothing: saving returns an empty manifest, loading finds
 * nothing and deleting reports zero removals.
 */
namespace GarneTo.Api.Core.Agent.Compression;

public sealed class NullCompressionArchiveStore : ICompressionArchiveStore
{
    public static readonly NullCompressionArchiveStore Instance = new NullCompressionArchiveStore();

    /// <summary>
    /// The private constructor forces callers to use the shared Instance.
    /// </summary>
    private NullCompressionArchiveStore() { }

    /// <summary>
    /// The manifest has an empty ArchiveId and an observation count of zero.
    /// </summary>
    public Task<CompressionArchiveManifest> SaveAsync(CompressionArchiveWriteRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(new CompressionArchiveManifest { ArchiveId = string.Empty, ObservationCount = 0 });

    public Task<CompressionArchivePayload?> TryLoadAsync(string archiveId, CancellationToken cancellationToken = default)
        => Task.FromResult<CompressionArchivePayload?>(null);

    public Task<int> DeleteBySessionAsync(string sessionId, CancellationToken cancellationToken = default)
        => Task.FromResult(0);
}
