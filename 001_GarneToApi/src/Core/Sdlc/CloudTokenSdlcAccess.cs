/*
 * Decides whether the SDLC feature is available from the claims of a cloud access token held by
 * the worker token store. IsAvailable grants it in development when Sdlc:AllowWithoutCloud is set.
 * Otherwise it needs a valid token whose payload either lists an "sdlc" feature, compared
 * case-insensitively, or carries an email found in the Sdlc:PreviewUsers configuration list. Both
 * claim readers decode the middle base64url segment of a three-part token and treat malformed
 * input as granting nothing.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace GarneTo.Api.Core.Sdlc;

public sealed class CloudTokenSdlcAccess : ISdlcAccess
{
    private readonly GarneTo.Api.Infrastructure.LLM.Cloud.IWorkerCloudAccessTokenStore tokens;
    private readonly IConfiguration configuration;
    private readonly bool isDevelopment;
    public CloudTokenSdlcAccess(GarneTo.Api.Infrastructure.LLM.Cloud.IWorkerCloudAccessTokenStore tokens,
        IConfiguration configuration, bool isDevelopment)
    { this.tokens = tokens; this.configuration = configuration; this.isDevelopment = isDevelopment; }

    public bool IsAvailable()
    {
        if (isDevelopment && configuration.GetValue<bool>("Sdlc:AllowWithoutCloud"))
            return true;
        // A null token denies access whenever the development override did not apply.
        var token = tokens.GetValidToken();
        return token is not null &&
            (Features(token).Contains("sdlc", StringComparer.OrdinalIgnoreCase) ||
                IsPreviewUser(token));
    }
    private bool IsPreviewUser(string token)
    {
        var parts = token.Split('.');
        // Anything other than exactly three dot-separated parts is rejected before decoding.
        if (parts.Length != 3) return false;
        try
        {
            // Authorize only accounts whose email is listed in Sdlc:PreviewUsers.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url drops: a 10-character segment becomes 12 with
            // two '=' added, while a 12-character segment stays unchanged.
            payload = payload.PadRight((payload.Length + 3) / 4 * 4, '=');
            using var value = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(
                Convert.FromBase64String(payload)));
            if (!value.RootElement.TryGetProperty("email", out var account) ||
                account.ValueKind != JsonValueKind.String) return false;
            // A missing PreviewUsers section yields null, which denies access; entries are trimmed
            // and compared case-insensitively against the trimmed email.
            var preview = configuration.GetSection("Sdlc:PreviewUsers").Get<string[]>();
            var subject = account.GetString();
            return !string.IsNullOrWhiteSpace(subject) && preview is not null &&
                preview.Any(user => string.Equals(user?.Trim(), subject.Trim(),
                    StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { return false; }
    }
    private static IReadOnlyList<string> Features(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3) return Array.Empty<string>();
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight((payload.Length + 3) / 4 * 4, '=');
            using var document = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(
                Convert.FromBase64String(payload)));
            // A missing features claim, or one that is neither an array nor a string, yields no
            // features.
            if (!document.RootElement.TryGetProperty("features", out var value))
                return Array.Empty<string>();
            // Accept an array of features or a single feature string.
            return value.ValueKind switch
            {
                JsonValueKind.Array => value.EnumerateArray().Select(f => f.GetString() ?? string.Empty).ToList(),
                JsonValueKind.String => [value.GetString() ?? string.Empty],
                _ => new List<string>()
            };
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { return Array.Empty<string>(); }
    }
}
