/*
 * Stores task artifacts: SaveAsync writes a content stream and returns metadata, OpenReadAsync
 * reopens one by artifact id, and ListByTask lists a task's metadata synchronously.
 */
namespace GarneTo.Api.Core.Artifacts;

public interface IArtifactStore
{
    Task<ArtifactMetadata> SaveAsync(
        string taskId,
        string type,
        string fileName,
        Stream content,
        string contentType,
        CancellationToken cancellationToken = default);

    Task<Stream> OpenReadAsync(string artifactId, CancellationToken cancellationToken = default);

    IReadOnlyList<ArtifactMetadata> ListByTask(string taskId);
}
