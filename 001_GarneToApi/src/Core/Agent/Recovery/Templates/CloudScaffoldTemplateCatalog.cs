/*
 * Reads a package index over HTTP with a bearer token and keeps the parsed list and its ETag in
 * memory. Later reads send If-None-Match, and a 304 reply returns the cached list.
 * EnsureLocalAsync looks up a package in that index and skips the download when the package's
 * cache folder already carries a marker with the expected digest. Otherwise it downloads the
 * archive, checks its SHA-256 against the index, unpacks it into a staging folder and swaps that
 * folder into place. HTTP errors, timeouts, bad JSON, IO errors and archive errors are logged and
 * become an empty list, the last cached index or false.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GarneTo.Api.Infrastructure.LLM.Cloud;

namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>One package in the cloud catalog, as advertised in the index.</summary>
/// <param name="Id">Catalog identifier, e.g. <c>dotnet-console</c>.</param>
/// <param name="Kind"><c>Template</c> or <c>Module</c>.</param>
/// <param name="Manifest">The package's own manifest, verbatim.</param>
/// <param name="Sha256">Hex digest of the package archive.</param>
/// <param name="SizeBytes">Size of the package archive.</param>
public sealed record CloudScaffoldPackage(
    string Id,
    string Kind,
    System.Text.Json.Nodes.JsonNode Manifest,
    string Sha256,
    long SizeBytes)
{
    /// <summary>True for module packages.</summary>
    public bool IsModule =>
        string.Equals(Kind, "Module", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The cloud side of the scaffold-template catalog.
///
/// The API serves an index of available packages and each package's
/// archive. This catalog reads the index, and when a package is not already
/// present locally it downloads that package's archive, checks its digest
/// against the index, and unpacks it into the local cache.
///
/// Everything degrades. Without a connection, with an unauthorized token, or
/// with a catalog that has no matching entry, the catalog offers nothing new
/// and callers keep using what is available locally.
/// </summary>
public sealed class CloudScaffoldTemplateCatalog : ICloudTemplateCatalog
{
    /// <summary>
    /// Web defaults match property names case-insensitively, so camelCase index JSON binds to the
    /// PascalCase record parameters.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    private readonly ScaffoldTemplateOptions _options;
    private readonly CloudGatewayOptions _cloud;
    private readonly HttpClient _http;
    private readonly IWorkerCloudAccessTokenStore _tokenStore;
    private readonly IHostEnvironment _environment;
    private readonly Microsoft.Extensions.Logging.ILogger<CloudScaffoldTemplateCatalog>? _logger;

    /// <summary>
    /// Lets only one index request run at a time, so a single caller reads and writes _index and
    /// _indexEtag. EnsureLocalAsync holds it only inside its GetAvailableAsync call.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The last index parsed from a successful response. It stays null until the first success and
    /// is returned as the fallback when later requests fail.
    /// </summary>
    private IReadOnlyList<CloudScaffoldPackage>? _index;
    /// <summary>
    /// ETag of the response that produced _index, sent back as If-None-Match so an unchanged index
    /// costs no body.
    /// </summary>
    private string? _indexEtag;

    public CloudScaffoldTemplateCatalog(
        HttpClient httpClient,
        IOptions<ScaffoldTemplateOptions> options,
        IOptions<CloudGatewayOptions> cloudOptions,
        IWorkerCloudAccessTokenStore tokenStore,
        IHostEnvironment environment,
        Microsoft.Extensions.Logging.ILogger<CloudScaffoldTemplateCatalog>? logger = null)
    {
        _http = httpClient;
        _options = options.Value;
        _cloud = cloudOptions.Value;
        _tokenStore = tokenStore;
        _environment = environment;
        _logger = logger;
    }

    public async Task<IReadOnlyList<CloudScaffoldPackage>> GetAvailableAsync(
        CancellationToken cancellationToken = default)
    {
        // Without a base URL or token no request is made, and the cached index is not returned
        // either, so callers get an empty list.
        if (!TryAuthorize(out var token))
            return Array.Empty<CloudScaffoldPackage>();

        // Taken before the try, so if cancellation happens while waiting, the exception propagates
        // and the finally does not release a slot that was never taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/api/templates");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (_indexEtag != null)
                request.Headers.TryAddWithoutValidation("If-None-Match", _indexEtag);

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);

            // A 304 reply is only used when a cached list exists. With _index still null it falls
            // through, and since 304 is not a success code the method returns an empty list.
            if (response.StatusCode == HttpStatusCode.NotModified && _index != null)
                return _index;

            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning(
                    "Scaffold library index unavailable ({Status}); using locally available templates.",
                    (int)response.StatusCode);
                return _index ?? Array.Empty<CloudScaffoldPackage>();
            }

            var payload = await response.Content
                .ReadFromJsonAsync<IndexPayload>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);

            // Replaced even when the new response carries no ETag, which clears it and stops
            // conditional requests until a later response supplies one.
            _indexEtag = response.Headers.ETag?.Tag;
            // A null body or a missing templates array becomes an empty list, which is then cached
            // like any other index.
            _index = payload?.Templates ?? Array.Empty<CloudScaffoldPackage>();
            _logger?.LogInformation("Scaffold library index read. packages={Count}", _index.Count);
            return _index;
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // TaskCanceledException covers HttpClient timeouts as well as cancellation of this
            // token, so both fall back to the cached index instead of throwing.
            _logger?.LogWarning(ex, "Could not read the scaffold library index; using local templates.");
            return _index ?? Array.Empty<CloudScaffoldPackage>();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> EnsureLocalAsync(string id, CancellationToken cancellationToken = default)
    {
        // Each call goes through the gated, ETag-aware index read, so it may send a conditional
        // request before any package work.
        var available = await GetAvailableAsync(cancellationToken).ConfigureAwait(false);
        // Ids match case-insensitively, and when the index holds duplicates the first entry wins.
        var package = available.FirstOrDefault(entry =>
            string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase));
        if (package == null)
            return false;

        if (!TryAuthorize(out var token))
            return false;

        // Module packages and template packages are cached under separate roots.
        var roots = RootFor(package);
        // The id comes from the server. A value like "../other" or an absolute path makes
        // Path.Combine resolve outside the root; for example root /cache with id "../etc" gives
        // /etc. IsWithin rejects such paths.
        var destination = Path.Combine(roots, package.Id);
        if (!IsWithin(roots, destination))
        {
            _logger?.LogWarning(
                "Scaffold package {Id} does not map to a folder inside the local cache; skipping it.",
                package.Id);
            return false;
        }

        // If the marker matches the index digest, this exact archive is already unpacked. If the
        // index later lists a new digest, the marker no longer matches and the package is fetched
        // again.
        if (HasExactly(destination, package.Sha256))
            return true;

        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Get, $"{BaseUrl}/api/templates/{Uri.EscapeDataString(package.Id)}/package");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning(
                    "Scaffold package {Id} could not be fetched ({Status}).",
                    package.Id, (int)response.StatusCode);
                return false;
            }

            var archive = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            // Lowercase hex is produced, but the comparison below ignores case, so an uppercase
            // digest in the index still matches.
            var actual = Convert.ToHexString(SHA256.HashData(archive)).ToLowerInvariant();
            if (!string.Equals(actual, package.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                _logger?.LogError(
                    "Scaffold package {Id} failed its integrity check; discarding it. " +
                    "expected={Expected} actual={Actual}",
                    package.Id, package.Sha256, actual);
                return false;
            }

            // Receives the index digest, which equals the verified one here, so the marker that
            // HasExactly reads later records this archive.
            Extract(archive, destination, package.Sha256);
            _logger?.LogInformation(
                "Scaffold package {Id} installed. sha256={Sha256}",
                package.Id, package.Sha256);
            return true;
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException)
        {
            _logger?.LogWarning(ex, "Could not install scaffold package {Id}; falling back.", package.Id);
            return false;
        }
    }

    private static void Extract(byte[] archive, string destination, string sha256)
    {
        // Unpacking goes into a sibling ".incoming" folder first, so a failed unpack leaves any
        // existing install untouched. A staging folder left behind by an earlier failure is
        // cleared first.
        var staging = destination + ".incoming";
        if (Directory.Exists(staging))
            Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);

        using (var stream = new MemoryStream(archive, writable: false))
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            zip.ExtractToDirectory(staging, overwriteFiles: true);

        // Recorded inside the package, so a cached copy can be recognised as
        // belonging to a specific catalog entry without a second manifest.
        File.WriteAllText(Path.Combine(staging, MarkerFile), sha256);

        // The old copy is deleted only after the new one is fully unpacked. Directory.Move needs
        // the target to be absent, so the destination is briefly missing between these two steps.
        if (Directory.Exists(destination))
            Directory.Delete(destination, true);
        Directory.Move(staging, destination);
    }

    /// <summary>
    /// The check is made on absolute paths. An empty root is treated as the current directory.
    /// </summary>
    private static bool IsWithin(string root, string path)
    {
        var fullRoot = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
        // The trailing separator keeps the prefix test on folder boundaries. Without it, root
        // /cache would also accept /cache2/x.
        if (!Path.EndsInDirectorySeparator(fullRoot))
            fullRoot += Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(path);
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // Requiring a strictly longer path rejects the root itself, so a package can never replace
        // the whole cache folder.
        return fullPath.Length > fullRoot.Length && fullPath.StartsWith(fullRoot, comparison);
    }

    /// <summary>
    /// A missing marker means not installed. Surrounding whitespace in the marker is ignored before
    /// its text is compared with the digest.
    /// </summary>
    private static bool HasExactly(string directory, string sha256)
    {
        var marker = Path.Combine(directory, MarkerFile);
        return File.Exists(marker) &&
               string.Equals(File.ReadAllText(marker).Trim(), sha256, StringComparison.OrdinalIgnoreCase);
    }

    private string RootFor(CloudScaffoldPackage package)
    {
        return package.IsModule
            ? ScaffoldTemplateCachePaths.ResolveModules(_options, _environment.ContentRootPath)
            : ScaffoldTemplateCachePaths.Resolve(_options, _environment.ContentRootPath);
    }

    /// <summary>
    /// Trimming the trailing slash avoids a double slash when "/api/…" is appended. A null setting
    /// becomes empty, which TryAuthorize treats as not configured.
    /// </summary>
    private string BaseUrl => (_cloud.BaseUrl ?? string.Empty).TrimEnd('/');

    private bool TryAuthorize(out string token)
    {
        // The out value is never null; a missing token becomes an empty string, which makes the
        // result false.
        token = _tokenStore.GetValidToken() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(token);
    }

    /// <summary>Marker the cache writes inside an extracted package.</summary>
    internal const string MarkerFile = ".package-sha256";

    /// <summary>
    /// The index body is read as an object whose "templates" array holds the package records.
    /// </summary>
    private sealed record IndexPayload(IReadOnlyList<CloudScaffoldPackage> Templates);
}
