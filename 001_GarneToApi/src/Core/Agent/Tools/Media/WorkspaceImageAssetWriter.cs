/*
 * Saves a generated image from its URL into a directory under a workspace root and reports the
 * outcome as a WorkspaceImageAsset instead of throwing. SaveAsync checks the URL and downloads it,
 * then accepts only listed image content types within a size cap. It builds a relative path with
 * BuildRelativePath and Sanitize and checks through ResolveInsideWorkspace that the path lands
 * under the root before writing. A failed check returns early with a message, and an exception is
 * logged and returned the same way. The file extension comes from the response's content type,
 * never from the URL or the caller.
 */
using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Media;

namespace GarneTo.Api.Core.Agent.Tools.Media;

/// <summary>
/// Downloads a generated image and writes it into a workspace. The returned
/// path is workspace-relative.
/// </summary>
public sealed class WorkspaceImageAssetWriter
{
    /// <summary>
    /// The name used to request the download client from IHttpClientFactory.
    /// </summary>
    public const string HttpClientName = "WorkspaceImageAssetWriter";

    /// <summary>
    /// Mime type to file extension. Anything outside this set is refused rather
    /// than written as a guessed extension.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AllowedContentTypes =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["image/png"] = ".png",
            ["image/jpeg"] = ".jpg",
            ["image/webp"] = ".webp",
            ["image/gif"] = ".gif",
            ["image/svg+xml"] = ".svg"
        };

    /// <summary>
    /// 12 MiB, that is 12,582,912 bytes.
    /// </summary>
    private const long MaxImageBytes = 12L * 1024 * 1024;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<WorkspaceImageAssetWriter>? _logger;

    public WorkspaceImageAssetWriter(
        IHttpClientFactory httpClientFactory,
        ILogger<WorkspaceImageAssetWriter>? logger = null)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<WorkspaceImageAsset> SaveAsync(
        GeneratedImage image,
        string workspaceRoot,
        string relativeDirectory,
        string fileStem,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(image.Url))
        {
            return WorkspaceImageAsset.Failed("The generated image carried no URL.");
        }

        // Relative URLs and schemes other than http and https, such as file, are refused before
        // any request is made.
        if (!Uri.TryCreate(image.Url, UriKind.Absolute, out var source)
            || source.Scheme is not ("http" or "https"))
        {
            return WorkspaceImageAsset.Failed("The generated image URL is not an absolute http(s) URL.");
        }

        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            // Reading only the headers first lets the type and declared-length checks refuse a
            // response before its body is buffered.
            using var response = await client.GetAsync(
                    source,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return WorkspaceImageAsset.Failed(
                    $"Downloading the generated image failed with status {(int)response.StatusCode}.");
            }

            // A missing Content-Type becomes an empty string, which is not in the map and is
            // reported as unsupported.
            var contentType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
            // The lookup ignores case, so "IMAGE/PNG" also maps to ".png"; the key is the bare
            // media type, without parameters.
            if (!AllowedContentTypes.TryGetValue(contentType, out var extension))
            {
                return WorkspaceImageAsset.Failed(
                    $"The generated image had an unsupported content type '{contentType}'.");
            }

            // This applies only when a length is declared; the check after reading covers
            // responses whose declared length is missing or too small.
            if (response.Content.Headers.ContentLength is { } declaredLength
                && declaredLength > MaxImageBytes)
            {
                return WorkspaceImageAsset.Failed("The generated image is larger than the allowed size.");
            }

            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            if (bytes.Length > MaxImageBytes)
            {
                return WorkspaceImageAsset.Failed("The generated image is larger than the allowed size.");
            }

            // Only the stem is sanitized, and the directory is just slash-normalized, so
            // ResolveInsideWorkspace is what keeps a directory containing .. from leaving the
            // root.
            var relativePath = BuildRelativePath(relativeDirectory, fileStem, extension);
            var absolutePath = ResolveInsideWorkspace(workspaceRoot, relativePath);
            if (absolutePath is null)
            {
                return WorkspaceImageAsset.Failed("The resolved image path escaped the workspace root.");
            }

            var directory = Path.GetDirectoryName(absolutePath)!;
            // CreateDirectory does nothing if the folder exists already, and WriteAllBytesAsync
            // replaces any file already at that path.
            Directory.CreateDirectory(directory);
            await File.WriteAllBytesAsync(absolutePath, bytes, cancellationToken).ConfigureAwait(false);

            _logger?.LogInformation(
                "Saved generated image into the workspace. path={RelativePath} bytes={Bytes}",
                relativePath,
                bytes.Length);

            // The returned path is root-relative and uses forward slashes, as BuildRelativePath
            // built it.
            return WorkspaceImageAsset.Saved(relativePath, bytes.Length);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Saving a generated image into the workspace failed.");
            return WorkspaceImageAsset.Failed(ex.Message);
        }
    }

    private static string BuildRelativePath(string relativeDirectory, string fileStem, string extension)
    {
        var safeStem = Sanitize(fileStem, "image");
        // Backslashes become forward slashes and outer slashes are trimmed, so directory
        // \assets\img\ with stem "Hero" and ".png" gives "assets/img/hero.png".
        var safeDirectory = (relativeDirectory ?? string.Empty)
            .Replace('\\', '/')
            .Trim('/');
        return string.IsNullOrEmpty(safeDirectory)
            ? $"{safeStem}{extension}"
            : $"{safeDirectory}/{safeStem}{extension}";
    }

    /// <summary>
    /// Keeps only path-safe characters. The caller supplies the file stem, but a
    /// <c>..</c> or a drive letter in it must never reach the filesystem.
    /// </summary>
    private static string Sanitize(string value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        // Every character other than a letter, digit, hyphen or underscore becomes a hyphen, so
        // "My Cat!.png" turns into "My-Cat--png" and then "my-cat--png" after lowercasing.
        var cleaned = new string(value
            .Trim()
            .Select(character => char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '-')
            .ToArray())
            .Trim('-');

        // An input made only of symbols, such as "..", becomes "--", trims to empty and falls
        // back, which here gives "image".
        return cleaned.Length == 0 ? fallback : cleaned.ToLowerInvariant();
    }

    /// <summary>
    /// Confirms the resolved path still sits under the workspace root after
    /// <c>..</c> and separator normalization.
    /// </summary>
    private static string? ResolveInsideWorkspace(string workspaceRoot, string relativePath)
    {
        // GetFullPath resolves .. segments and mixed separators on both paths before they are
        // compared.
        var root = Path.GetFullPath(workspaceRoot);
        var resolved = Path.GetFullPath(Path.Combine(root, relativePath));
        // The separator suffix stops a sibling such as /work2 from passing as inside /work; it
        // also means the root itself never matches, only paths beneath it.
        var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        // The comparison ignores case on every platform.
        if (!resolved.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return resolved;
    }
}

/// <summary>
/// Outcome of saving a generated image into the workspace. A failure is carried
/// as data rather than thrown.
/// </summary>
public sealed record WorkspaceImageAsset(
    bool Succeeded,
    string? RelativePath,
    long Bytes,
    string? Error)
{
    public static WorkspaceImageAsset Saved(string relativePath, long bytes)
        => new(true, relativePath, bytes, null);

    /// <summary>
    /// A failure always carries a null path and zero bytes.
    /// </summary>
    public static WorkspaceImageAsset Failed(string error)
        => new(false, null, 0, error);
}
