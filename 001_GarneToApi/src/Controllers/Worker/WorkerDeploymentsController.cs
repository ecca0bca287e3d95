/*
 * Turns a workspace into a static-site zip on this worker and relays deployment calls to the Cloud
 * service. CreateBundle builds the workspace, locates and zips the output, and records the zip in
 * the bundle store under an id. GetAvailability and Publish look that id up again, and Publish
 * drops it once Cloud has answered. Every Cloud call, including List, Unpublish and Delete, goes
 * through ForwardAsync. ForwardAsync adds the stored bearer token and relays Cloud's status and
 * body back to the caller.
 */
using GarneTo.Api.Core.Deployments;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace GarneTo.Api.Controllers.Worker;

/// <summary>
/// Packages a built app into a bundle here on the worker (the only place that holds
/// the source and the build output), then forwards deploy/list/unpublish to Cloud
/// with the user's token.
/// </summary>
[ApiController]
[WorkerModeOnly]
[Authorize(Policy = "agent-access")]
[Route("worker/v1/deployments")]
public sealed class WorkerDeploymentsController : ControllerBase
{
    /// <summary>
    /// Name passed to IHttpClientFactory.CreateClient in ForwardAsync, so whatever is configured
    /// under this name applies to every Cloud call.
    /// </summary>
    public const string HttpClientName = "worker-deployments";

    private readonly Core.Deployments.StaticBuildLocator locator;
    private readonly Core.Deployments.ProductionBuildRunner buildRunner;
    private readonly Core.Deployments.DeploymentBundleStore bundles;
    private readonly IWorkerCloudAccessTokenStore tokenStore;
    private readonly IHttpClientFactory httpClientFactory;
    private readonly IOptions<CloudGatewayOptions> cloudOptions;
    private readonly ILogger<WorkerDeploymentsController> logger;

    public WorkerDeploymentsController(
        Core.Deployments.StaticBuildLocator locator,
        Core.Deployments.ProductionBuildRunner buildRunner,
        Core.Deployments.DeploymentBundleStore bundles,
        Infrastructure.LLM.Cloud.IWorkerCloudAccessTokenStore tokenStore,
        IHttpClientFactory httpClientFactory,
        IOptions<Infrastructure.LLM.Cloud.CloudGatewayOptions> cloudOptions,
        ILogger<WorkerDeploymentsController> logger)
    {
        this.locator = locator;
        this.buildRunner = buildRunner;
        this.bundles = bundles;
        this.tokenStore = tokenStore;
        this.httpClientFactory = httpClientFactory;
        this.cloudOptions = cloudOptions;
        this.logger = logger;
    }

    [HttpPost("bundle")]
    public async Task<ActionResult<BundleResponse>> CreateBundle([FromBody] BundleRequest request, CancellationToken cancellationToken)
    {
        // A null body or a blank workspace gets a 400 before any build is started.
        if (string.IsNullOrWhiteSpace(request?.WorkspaceRoot))
            return BadRequest(new { error = "A workspace folder is required." });

        // Always build first. Publishing an already-built artifact let a project ship
        // whatever stale output happened to be on disk. Rebuilding is what guarantees
        // the publish reflects the project as it stands now; a project that doesn't
        // build fails here with the build's own diagnostics instead of silently
        // shipping the previous one.
        var build = await buildRunner.RunAsync(request.WorkspaceRoot, cancellationToken).ConfigureAwait(false);
        // A failed build is still a 200, with Ready false, so callers must check Ready rather than
        // the status code. The build output, when present, follows the message after one blank
        // line.
        if (!build.Succeeded)
        {
            return Ok(new BundleResponse(Ready: false, BundleId: null, Bytes: 0, FileCount: 0, SourcePath: null,
                BuiltAt: null, SkippedFiles: Array.Empty<string>(),
                Message: build.Output is null ? build.Message : $"{build.Message}{Environment.NewLine}{Environment.NewLine}{build.Output}"));
        }

        // Locate returning null means the build reported success but left no output the locator
        // recognises. This is again a 200 with Ready false.
        var located = locator.Locate(request.WorkspaceRoot);
        if (located is null)
        {
            return Ok(new BundleResponse(Ready: false, BundleId: null, Bytes: 0, FileCount: 0, SourcePath: null,
                BuiltAt: null, SkippedFiles: Array.Empty<string>(),
                Message: "No built output was found in this workspace. Build the app first — publishing ships the built files, not the source."));
        }

        // The "n" format gives 32 hex digits with no hyphens, so each attempt writes to a fresh
        // file under the store's root.
        var destination = Path.Combine(bundles.Root, $"{Guid.NewGuid():n}.zip");
        Core.Deployments.StaticBundle bundle;
        try
        {
            // The build can succeed and still leave nothing publishable; an empty
            // bundle is refused below rather than published as an empty site.
            bundle = locator.CreateBundle(located, destination);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become a 500 with the reason. Any other exception from
            // CreateBundle propagates.
            logger.LogWarning(ex, "Could not package {Path} for publishing.", located.AbsolutePath);
            return StatusCode(StatusCodes.Status500InternalServerError,
                new { error = $"The built output at {located.RelativePath} could not be packaged: {ex.Message}" });
        }

        // Skipped files are still returned here, so the caller can see why nothing was kept.
        if (bundle.FileCount == 0)
        {
            return Ok(new BundleResponse(Ready: false, BundleId: null, Bytes: 0, FileCount: 0, SourcePath: located.RelativePath,
                BuiltAt: located.BuiltAt, SkippedFiles: bundle.SkippedFiles,
                Message: $"Nothing in {located.RelativePath} can be served as a static site."));
        }

        // The id returned here is the only handle GetAvailability and Publish accept. The
        // workspace and relative path are stored with the bundle.
        var bundleId = bundles.Add(bundle, request.WorkspaceRoot, located.RelativePath);
        return Ok(new BundleResponse(Ready: true, BundleId: bundleId, bundle.Bytes, bundle.FileCount, located.RelativePath,
            located.BuiltAt, bundle.SkippedFiles,
            Message: $"Packaged {bundle.FileCount} file(s) from {located.RelativePath}."));
    }

    /// <summary>
    /// Asks Cloud about availability for a prepared bundle's size and, optionally,
    /// a slug.
    /// </summary>
    [HttpGet("availability")]
    public Task<IActionResult> GetAvailability([FromQuery] string? bundleId, [FromQuery] string? slug, CancellationToken cancellationToken)
    {
        // A missing bundleId is allowed and sends bundleBytes=0. An id that is given but no longer
        // stored gets a 404 instead.
        var stored = string.IsNullOrWhiteSpace(bundleId) ? null : bundles.Get(bundleId);
        if (stored is null && !string.IsNullOrWhiteSpace(bundleId))
            return Task.FromResult<IActionResult>(NotFound(new { error = "That prepared build is no longer available. Package the app again." }));

        // For example, a 2048-byte bundle and slug "my app" give
        // "availability?bundleBytes=2048&slug=my%20app". ForwardAsync turns that into
        // ".../api/deployments/availability?...".
        var query = $"availability?bundleBytes={stored?.Bundle.Bytes ?? 0}";
        if (!string.IsNullOrWhiteSpace(slug)) query += $"&slug={Uri.EscapeDataString(slug)}";
        return ForwardAsync(HttpMethod.Get, query, content: null, cancellationToken);
    }

    [HttpGet]
    public Task<IActionResult> List(CancellationToken cancellationToken)
        => ForwardAsync(HttpMethod.Get, string.Empty, content: null, cancellationToken);

    [HttpPost("publish")]
    public async Task<IActionResult> Publish([FromBody] PublishRequest request, CancellationToken cancellationToken)
    {
        // If request is null, the first test is already true, so request.AppName is never read.
        if (string.IsNullOrWhiteSpace(request?.BundleId) || string.IsNullOrWhiteSpace(request.AppName))
            return BadRequest(new { error = "A prepared build and an app name are required." });

        var stored = bundles.Get(request.BundleId);
        if (stored is null)
            return NotFound(new { error = "That prepared build is no longer available. Package the app again." });

        // This starts with '?', so ForwardAsync appends it directly to /api/deployments rather
        // than as a path segment.
        var query = "?appName=" + Uri.EscapeDataString(request.AppName);
        if (!string.IsNullOrWhiteSpace(request.Slug))
            query += "&slug=" + Uri.EscapeDataString(request.Slug);

        // The zip is streamed as the request body rather than loaded into memory. Both streams
        // live until the method returns.
        await using var file = new FileStream(stored.Bundle.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var content = new StreamContent(file);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");

        var result = await ForwardAsync(HttpMethod.Post, query, content, cancellationToken);
        // The stored entry is removed once Cloud has answered, whatever the status. Publishing the
        // same build again therefore needs a new CreateBundle. If ForwardAsync throws, for example
        // on caller cancellation, this line is not reached.
        bundles.Remove(request.BundleId);
        return result;
    }

    [HttpPost("{slug}/unpublish")]
    public Task<IActionResult> Unpublish(string slug, CancellationToken cancellationToken)
        => ForwardAsync(HttpMethod.Post, Uri.EscapeDataString(slug) + "/unpublish", content: null, cancellationToken);

    [HttpDelete("{slug}")]
    public Task<IActionResult> Delete(string slug, CancellationToken cancellationToken)
        => ForwardAsync(HttpMethod.Delete, Uri.EscapeDataString(slug), content: null, cancellationToken);

    private async Task<IActionResult> ForwardAsync(HttpMethod method, string relativePath, HttpContent? content, CancellationToken cancellationToken)
    {
        // The trailing slash is trimmed so the joins below never produce "//api".
        var baseUrl = cloudOptions.Value.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { error = "Publishing is not configured on this worker — no Cloud endpoint is set." });

        // Without a token, no request leaves the worker and the caller gets a 401.
        var token = tokenStore.GetValidToken();
        if (string.IsNullOrWhiteSpace(token))
            return StatusCode(StatusCodes.Status401Unauthorized, new { error = "Sign in to publish an app — publishing is billed to your account." });

        // Three shapes: "" gives base/api/deployments, "?appName=x" gives
        // base/api/deployments?appName=x, and "slug/unpublish" gives
        // base/api/deployments/slug/unpublish.
        var uri = string.IsNullOrEmpty(relativePath) || relativePath.StartsWith('?')
            ? $"{baseUrl}/api/deployments{relativePath}"
            : $"{baseUrl}/api/deployments/{relativePath.TrimStart('/')}";

        using var message = new HttpRequestMessage(method, uri) { Content = content };
        message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        var client = httpClientFactory.CreateClient(HttpClientName);
        // A transport failure downstream (Cloud unreachable, its connection
        // abruptly closed before a response) must not escape as an unhandled
        // exception; it is reported as a bad gateway and logged here. Distinct
        // from a caller cancelling, which is not a failure worth reporting as one.
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns as soon as headers arrive. The body is still read in
            // full below.
            response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            // If the caller's token was cancelled, the filter is false and the exception
            // propagates instead of becoming a 502.
            logger.LogWarning(ex, "Deployment request to Cloud failed. method={Method} uri={Uri}", method, uri);
            return StatusCode(StatusCodes.Status502BadGateway,
                new { error = $"Could not reach the publishing service: {ex.Message}" });
        }
        using (response)
        {
            // The whole body is buffered as a string, both to log it and to relay it unchanged.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            var contentType = response.Content.Headers.ContentType?.ToString() ?? "application/json";

            // A non-success is logged with the (truncated) upstream body, not just
            // the relayed status code.
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("Publishing request failed upstream. method={Method} uri={Uri} status={Status} body={Body}",
                    method, uri, (int)response.StatusCode, DeploymentLogText.Truncate(body));
            }

            // A 204 or empty body has nothing to relay. A success returns a bare status, while a
            // failure gets a generic error object with the upstream status code.
            if (response.StatusCode == System.Net.HttpStatusCode.NoContent || string.IsNullOrEmpty(body))
                return response.IsSuccessStatusCode
                    ? StatusCode((int)response.StatusCode)
                    : StatusCode((int)response.StatusCode, new
                    {
                        error = $"The publishing service failed with a {(int)response.StatusCode}. " +
                                "Nothing was charged. The detail is in the Cloud service log."
                    });

            // Any other response is passed through as-is: same status, same body, and the upstream
            // content type, or application/json when Cloud sent none.
            return new ContentResult { StatusCode = (int)response.StatusCode, Content = body, ContentType = contentType };
        }
    }
}

/// <summary>Truncates a Cloud response body for logs — a remote exception can be long.</summary>
public static class DeploymentLogText
{
    /// <summary>
    /// Trimming happens before the length check. For example, 700 characters after trimming become
    /// the first 600 plus "…", 601 characters in all.
    /// </summary>
    public static string Truncate(string? value, int max = 600)
    {
        var text = (value ?? string.Empty).Trim();
        return text.Length > max ? text[..max] + "…" : text;
    }
}

/// <summary>
/// Body of CreateBundle. A blank or missing WorkspaceRoot is rejected with 400.
/// </summary>
public sealed record BundleRequest(string WorkspaceRoot);

/// <summary>
/// Ready true means BundleId is set and can be passed to availability and publish. Otherwise
/// Message explains why and the size fields are zero.
/// </summary>
public sealed record BundleResponse(bool Ready, string? BundleId, long Bytes, int FileCount,
    string? SourcePath, DateTimeOffset? BuiltAt, IReadOnlyList<string> SkippedFiles, string Message);

/// <summary>
/// Slug is optional and is only added to the Cloud query when it is not blank.
/// </summary>
public sealed record PublishRequest(string BundleId, string AppName, string? Slug);
