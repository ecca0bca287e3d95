using GarneTo.Api.Infrastructure.LLM.Cloud;
using Microsoft.Extensions.Options;
using System.Text;
using System.Text.Json;

namespace GarneTo.Api.Core.Sdlc;

/// <summary>Mediates requested operations with the authoritative cloud project-access endpoint.</summary>
public sealed class SdlcCloudClient(IHttpClientFactory clients, IWorkerCloudAccessTokenStore tokens, IOptions<CloudGatewayOptions> options)
{
    private readonly IHttpClientFactory clients = clients;
    private readonly IWorkerCloudAccessTokenStore tokens = tokens;
    private readonly IOptions<CloudGatewayOptions> options = options;
    public const string HttpClientName = "SdlcCloud";

    /// <summary>True when a Cloud API endpoint is configured and a valid access token is available.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(options.Value.BaseUrl) && tokens.GetValidToken() is not null;

    /// <summary>Issues an authenticated API request and returns its structured JSON result.  The target path is constrained to the application API.</summary>
    public async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body = null, CancellationToken cancellationToken = default)
    {
        // Rejects anything outside the API prefix, plus traversal and backslash forms, so the
        // combined URI cannot leave the API.
        if (!path.StartsWith("/api/", StringComparison.Ordinal) || path.Contains("..", StringComparison.Ordinal) || path.Contains('\\'))
        {
            throw new SdlcCloudAccessException(409, "Only SDLC Cloud API paths are permitted.");
        }
        // The trailing slash keeps any base path when the relative path is resolved; plain http is
        // accepted only for loopback hosts, and embedded credentials are refused.
        if (!Uri.TryCreate(options.Value.BaseUrl.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri)
            || !string.IsNullOrEmpty(baseUri.UserInfo)
            || (baseUri.Scheme != "https" && (baseUri.Scheme != "http" || !baseUri.IsLoopback)))
        {
            throw new SdlcCloudAccessException(503, "Configure a secure Cloud API endpoint for shared projects.");
        }

        // The token is read per request so an expired one surfaces as 401 instead of being sent.
        var access = tokens.GetValidToken() ?? throw new SdlcCloudAccessException(401, "Sign in again to access the shared project.");
        using var request = new HttpRequestMessage(method, new Uri(baseUri, path));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access);
        if (body is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The 30-second limit covers the headers and the whole body read, and the caller's token
        // can still cancel sooner.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        HttpResponseMessage response;
        try
        {
            // Headers-only completion leaves the body unbuffered, so the size cap below applies
            // while it streams.
            response = await clients.CreateClient(HttpClientName).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        }
        catch (HttpRequestException)
        {
            throw new SdlcCloudAccessException(503, "Cloud project authorization is unavailable. Shared operations remain on hold.");
        }
        using (response)
        {
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var bytes = new MemoryStream();
            var buffer = new byte[8192];
            int count;
            while ((count = await stream.ReadAsync(buffer, timeout.Token)) > 0)
            {
                // The cap is checked before writing, so at most 2 MiB (2,097,152 bytes) is ever
                // held.
                if (bytes.Length + count > 2_097_152) throw new SdlcCloudAccessException(502, "Cloud response exceeded its safety limit.");
                bytes.Write(buffer, 0, count);
            }
            JsonElement parsed;
            // An empty body becomes a JSON null element; Clone lets the element outlive the parsed
            // document.
            try { parsed = bytes.Length == 0 ? JsonSerializer.SerializeToElement((object?)null) : JsonDocument.Parse(bytes.ToArray()).RootElement.Clone(); }
            catch (JsonException) { throw new SdlcCloudAccessException(502, "Cloud returned invalid structured project information."); }
            if (!response.IsSuccessStatusCode)
            {
                // A string "detail" property from the error body is preferred as the message;
                // otherwise the status code is reported.
                var message = parsed.ValueKind == JsonValueKind.Object && parsed.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String
                    ? detail.GetString()
                    : null;
                throw new SdlcCloudAccessException((int)response.StatusCode, message ?? $"Cloud project request was refused ({(int)response.StatusCode}).");
            }
            return parsed;
        }
    }

    /// <summary>Verifies access for an action at a stage and returns the actor identity and role reported by the cloud.</summary>
    public async Task<SdlcCloudIdentity> AuthorizeAsync(Guid projectId, string action, string? stage = null, CancellationToken cancellationToken = default)
    {
        var data = await SendAsync(HttpMethod.Post, $"/api/projects/{projectId}/authorize", new { action, stage }, cancellationToken);
        try
        {
            var identity = data.Deserialize<SdlcCloudIdentity>(new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // A missing user id or name counts as malformed and is reported as a 502.
            if (identity is null || identity.UserId == Guid.Empty || string.IsNullOrWhiteSpace(identity.Name)) throw new JsonException();
            return identity;
        }
        catch (JsonException)
        {
            throw new SdlcCloudAccessException(502, "Cloud did not return a verified project identity.");
        }
    }

    /// <summary>
    /// Returns null when unconfigured or when the user has no organization (404); other refusals
    /// propagate.
    /// </summary>
    public async Task<Guid?> RegisterProjectAsync(SdlcProject project, CancellationToken ct)
    {
        if (!IsConfigured) return null;
        JsonElement organization;
        try { organization = await SendAsync(HttpMethod.Get, "/api/organizations/me", null, ct); }
        catch (SdlcCloudAccessException e) when (e.Status == 404) { return null; }
        var organizationId = organization.GetProperty("organization").GetProperty("id").GetGuid();
        var repository = project.Repository?.RemoteUrl ?? "";
        // Only https repository URLs without credentials are sent; anything else is registered as
        // an empty string.
        if (!Uri.TryCreate(repository, UriKind.Absolute, out var repoUri) || repoUri.Scheme != "https" || !string.IsNullOrEmpty(repoUri.UserInfo)) repository = "";
        var created = await SendAsync(HttpMethod.Post, "/api/projects", new { organizationId, name = project.Name, slug = project.Slug, repository }, ct);
        return created.GetProperty("id").GetGuid();
    }
}
