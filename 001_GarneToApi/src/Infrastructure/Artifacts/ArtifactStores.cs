/*
 * Stores task artifacts as files under a root folder, with one subfolder per task, and keeps their
 * metadata in an in-memory dictionary keyed by artifact ID. Saving writes the stream to disk and
 * then records the metadata. Opening and listing read only that dictionary, so only artifacts
 * saved through the same instance can be found. The object-storage variant passes every call to a
 * file store rooted at its own configured path.
 */
using System.Collections.Concurrent;
using System.IO;
using Microsoft.Extensions.Configuration;
using GarneTo.Api.Core.Artifacts;
using GarneTo.Api.Infrastructure.Storage;

namespace GarneTo.Api.Infrastructure.Artifacts;

public sealed class FileArtifactStore : IArtifactStore
{
    private readonly ConcurrentDictionary<string, ArtifactMetadata> _metadata = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _rootPath;

    /// <summary>
    /// Uses ArtifactStore:Path when it is configured, otherwise an "artifacts" folder under the
    /// worker storage root.
    /// </summary>
    public FileArtifactStore(IConfiguration configuration)
        : this(configuration["ArtifactStore:Path"] ?? Path.Combine(WorkerStoragePaths.Root(AppContext.BaseDirectory), "artifacts"))
    {
    }

    public FileArtifactStore(string rootPath)
    {
        _rootPath = rootPath;
        // Creates the root up front, and the call does nothing if the folder already exists.
        Directory.CreateDirectory(_rootPath);
    }

    public async Task<ArtifactMetadata> SaveAsync(string taskId, string type, string fileName, Stream content, string contentType, CancellationToken cancellationToken = default)
    {
        var artifactId = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(_rootPath, Sanitize(taskId));
        Directory.CreateDirectory(folder);
        // The random ID prefix keeps two saves of the same file name from overwriting each other.
        var path = Path.Combine(folder, $"{artifactId}-{Sanitize(fileName)}");

        await using var output = File.Create(path);
        await content.CopyToAsync(output, cancellationToken).ConfigureAwait(false);

        var metadata = new ArtifactMetadata
        {
            ArtifactId = artifactId,
            TaskId = taskId,
            Type = type,
            FileName = fileName,
            ContentType = contentType,
            Length = output.Length,
            Location = path
        };

        // Metadata is added only after the copy completes, so a cancelled or failed copy leaves no
        // entry.
        _metadata[artifactId] = metadata;
        return metadata;
    }

    public Task<Stream> OpenReadAsync(string artifactId, CancellationToken cancellationToken = default)
    {
        if (!_metadata.TryGetValue(artifactId, out var metadata))
        {
            throw new FileNotFoundException($"Artifact '{artifactId}' was not found.");
        }

        return Task.FromResult<Stream>(File.OpenRead(metadata.Location));
    }

    public IReadOnlyList<ArtifactMetadata> ListByTask(string taskId)
    {
        return _metadata.Values
            .Where(item => string.Equals(item.TaskId, taskId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.CreatedAtUtc)
            .ToArray();
    }

    /// <summary>
    /// Keeps letters, digits, '-', '.' and '_', so "../a b/c.txt" becomes "..abc.txt". A result
    /// that is blank or made only of dots, such as "..", becomes "artifact".
    /// </summary>
    private static string Sanitize(string value)
    {
        var cleaned = new string(value.Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_').ToArray());
        return string.IsNullOrWhiteSpace(cleaned) || cleaned.Trim('.').Length == 0 ? "artifact" : cleaned;
    }
}

public sealed class ObjectStorageArtifactStore : IArtifactStore
{
    private readonly FileArtifactStore _inner;

    public ObjectStorageArtifactStore(IConfiguration configuration)
    {
        // Uses ObjectArtifactStore:Path when it is configured, otherwise an "object-artifacts"
        // folder under the worker storage root.
        var path = configuration["ObjectArtifactStore:Path"] ?? Path.Combine(WorkerStoragePaths.Root(AppContext.BaseDirectory), "object-artifacts");
        _inner = new FileArtifactStore(path);
    }

    public Task<ArtifactMetadata> SaveAsync(string taskId, string type, string fileName, Stream content, string contentType, CancellationToken cancellationToken = default)
        => _inner.SaveAsync(taskId, type, fileName, content, contentType, cancellationToken);

    public Task<Stream> OpenReadAsync(string artifactId, CancellationToken cancellationToken = default)
        => _inner.OpenReadAsync(artifactId, cancellationToken);

    public IReadOnlyList<ArtifactMetadata> ListByTask(string taskId)
        => _inner.ListByTask(taskId);
}
