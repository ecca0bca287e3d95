/*
 * Talks to the cloud authentication HTTP API to start a device sign-in, poll for its tokens and
 * refresh tokens, with every path appended to one validated base origin. Non-success responses
 * become CloudAuthenticationException carrying the server's own message when one can be read. The
 * HttpClient is either supplied by the caller or created here with a 30-second timeout, and
 * Dispose releases only a created one.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace PelvoRia.Cloud;

public sealed class CloudAuthClient : ICloudAuthClient, IDisposable
{
    /// <summary>
    /// Web defaults match property names case-insensitively on reading and write camelCase names;
    /// one instance is shared by every request and response here.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;
    private readonly bool ownsHttp;
    private readonly string baseUrl;

    public CloudAuthClient(string baseUrl, HttpClient? http = null)
    {
        this.baseUrl = ValidateOrigin(baseUrl);
        this.http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        ownsHttp = http is null;
    }

    public async Task<CloudDeviceStart> StartDeviceSignInAsync(CancellationToken cancellationToken)
        => await SendAsync<CloudDeviceStart>(HttpMethod.Post, "/api/auth/device/start", body: null, cancellationToken);

    public async Task<CloudTokenPoll> PollDeviceTokenAsync(string deviceCode, CancellationToken cancellationToken)
    {
        using var response = await http.PostAsJsonAsync(
            baseUrl + "/api/auth/device/token",
            new { device_code = deviceCode },
            Json,
            cancellationToken);

        // 202 Accepted means the user has not finished signing in; it is tested before the success
        // check because 202 also counts as success.
        if (response.StatusCode == HttpStatusCode.Accepted)
        {
            return new CloudTokenPoll(CloudTokenPollStatus.Pending);
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new CloudAuthenticationException(await ReadErrorAsync(response, cancellationToken));
        }

        var tokens = await response.Content.ReadFromJsonAsync<CloudAccountTokens>(Json, cancellationToken)
            ?? throw new CloudAuthenticationException("Cloud sign-in returned an empty response.");
        return new CloudTokenPoll(CloudTokenPollStatus.Complete, tokens);
    }

    public async Task<CloudAccountTokens?> RefreshAsync(string refreshToken, CancellationToken cancellationToken)
    {
        using var response = await http.PostAsJsonAsync(
            baseUrl + "/api/auth/refresh",
            new { refresh_token = refreshToken },
            Json,
            cancellationToken);

        // 400 and 401 mean the refresh token can no longer be used and yield null rather than an
        // exception; a success body that deserializes to null also yields null.
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
        {
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new CloudAuthenticationException(await ReadErrorAsync(response, cancellationToken));
        }

        return await response.Content.ReadFromJsonAsync<CloudAccountTokens>(Json, cancellationToken);
    }

    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string path,
        object? body,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, baseUrl + path);
        // A null body sends the request with no content, as StartDeviceSignInAsync does.
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: Json);
        }

        using var response = await http.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new CloudAuthenticationException(await ReadErrorAsync(response, cancellationToken));
        }

        return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
            ?? throw new CloudAuthenticationException("Cloud authentication returned an empty response.");
    }

    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            // Keys are tried in this order and the first non-blank string wins, so
            // {"title":"Bad","detail":"Expired code"} gives "Expired code".
            string[] keys = ["detail", "message", "title", "error"];
            foreach (var key in keys)
            {
                if (document.RootElement.TryGetProperty(key, out var value)
                    && value.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(value.GetString()))
                {
                    return value.GetString()!;
                }
            }
        }
        catch (JsonException)
        {
        }

        // Reached when the body is not JSON or holds none of the keys as a non-blank string; an
        // HTML 502 page, for example, gives "Cloud request failed (502)."
        return $"Cloud request failed ({(int)response.StatusCode}).";
    }

    private static string ValidateOrigin(string value)
    {
        // Rejects relative URLs, user info, any path beyond the root, a query or a fragment; a
        // non-HTTPS URL gets past this check only when its host is an IP address or localhost.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && !IPAddress.TryParse(uri.Host, out _) && uri.Host != "localhost")
            || !string.IsNullOrEmpty(uri.UserInfo)
            || uri.AbsolutePath != "/"
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new CloudAuthenticationException("The Cloud API URL must be a bare HTTPS or loopback origin.");
        }

        if (uri.Scheme != Uri.UriSchemeHttps
            && (!IPAddress.TryParse(uri.Host, out var address) || !IPAddress.IsLoopback(address))
            && uri.Host != "localhost")
        {
            throw new CloudAuthenticationException("The Cloud API URL must use HTTPS.");
        }

        return value.TrimEnd('/');
    }

    public void Dispose()
    {
        if (ownsHttp)
        {
            http.Dispose();
        }
    }
}
