/*
 * Decides whether a managed model call may proceed: RefusalAsync returns null to allow it, or a
 * sign-in message to refuse it. The task-scoped token is preferred over the stored one. It is
 * checked against the authority's session endpoint, and one verified token is cached until the
 * sooner of session expiry and fifteen minutes. AccountGatedLlmProvider wraps another provider and
 * runs this check before every plain or streamed call, turning a refusal into an exception. The
 * cached token and its expiry are shared across calls and read or written only under the lock.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM.Cloud;

/// <summary>Validates managed transports using the caller's task-scoped account credential.</summary>
public sealed class WorkerAccountGate(
    IWorkerCloudAccessTokenStore tokens,
    ICloudAccessTokenContext taskToken,
    IHttpClientFactory httpClients,
    IOptionsMonitor<CloudGatewayOptions> cloud,
    IOptions<WorkerAccessOptions> options,
    TimeProvider clock)
{
    public const string HttpClientName = "worker-account";
    private const string SignIn = "Sign in to GarneTo with an approved account to use it - in the app, or with `garneto login` for the command line. No account yet? Apply for beta access at garneto.example.";
    private static readonly TimeSpan MaxCache = TimeSpan.FromMinutes(15);
    private readonly object _sync = new();
    /// <summary>
    /// Only one token is cached at a time; a successful check of a different token replaces it.
    /// </summary>
    private string? _verifiedToken;
    private DateTimeOffset _verifiedUntil;

    public async Task<string?> RefusalAsync(CancellationToken cancellationToken)
    {
        if (!options.Value.RequireAccount)
        {
            return null;
        }
        var token = taskToken.CurrentAccessToken ?? tokens.GetValidToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            return SignIn;
        }
        var now = clock.GetUtcNow();
        lock (_sync)
        {
            // A cache hit skips the network call. The HTTP request is made outside the lock, so
            // concurrent misses may each verify the same token.
            if (string.Equals(_verifiedToken, token, StringComparison.Ordinal) && now < _verifiedUntil)
            {
                return null;
            }
        }
        // The trailing slash is trimmed so the appended path never produces a double slash.
        var authority = cloud.CurrentValue.AuthorityBaseUrl.TrimEnd('/');
        using var request = new HttpRequestMessage(HttpMethod.Get, authority + "/account/session")
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
        };
        // The role header is sent only when the token came from the task context, not from the
        // stored token.
        if (taskToken.CurrentAccessToken is not null && taskToken.Role is not null)
        {
            request.Headers.Add("X-GarneTo-Device-Role", taskToken.Role);
        }
        using var response = await httpClients.CreateClient(HttpClientName).SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            lock (_sync)
            {
                // The cache is cleared only if it still holds this token, so a concurrent success
                // for another token is not discarded.
                if (string.Equals(_verifiedToken, token, StringComparison.Ordinal))
                {
                    _verifiedToken = null;
                }
            }
            return SignIn;
        }
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        using var json = JsonDocument.Parse(body);
        // The status must be exactly "Active". The expiry is read as a JSON string and parsed with
        // only a decimal point allowed, so a sign or surrounding whitespace makes it fail.
        if (!string.Equals(json.RootElement.GetProperty("status").GetString(), "Active", StringComparison.Ordinal) ||
            !double.TryParse(
                json.RootElement.GetProperty("session").GetProperty("expiresUnixSeconds").GetString(),
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture,
                out var expires))
        {
            return SignIn;
        }
        // Fractional seconds are kept to the millisecond: 12.3456 becomes 12346 ms.
        var expiresAt = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(expires * 1000, MidpointRounding.AwayFromZero));
        lock (_sync)
        {
            _verifiedToken = token;
            // The cache lasts until the earlier of session expiry and now plus fifteen minutes; an
            // already-expired session is cached as stale and rechecked on the next call.
            _verifiedUntil = DateTimeOffset.Compare(expiresAt, now.Add(MaxCache)) <= 0 ? expiresAt : now.Add(MaxCache);
        }
        return null;
    }
}

/// <summary>Defense-in-depth gate for every managed text route, including nested provider invocations.</summary>
public sealed class AccountGatedLlmProvider(ILLMProvider inner, WorkerAccountGate gate) : ILLMProvider
{
    public async Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
    {
        await EnsureAllowedAsync(cancellationToken).ConfigureAwait(false);
        return await inner.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public async IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(
        LlmExecutionRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Being an async iterator, the gate runs when enumeration begins, not when
        // ExecuteStreamAsync is called, and a refusal throws before any chunk is produced.
        await EnsureAllowedAsync(cancellationToken).ConfigureAwait(false);
        await foreach (var chunk in inner.ExecuteStreamAsync(request, cancellationToken).ConfigureAwait(false))
        {
            yield return chunk;
        }
    }

    private async Task EnsureAllowedAsync(CancellationToken cancellationToken)
    {
        if (await gate.RefusalAsync(cancellationToken).ConfigureAwait(false) is { } refusal)
        {
            // The FailureType entry lets callers tell an account refusal apart from other
            // invalid-operation failures.
            var exception = new InvalidOperationException(refusal);
            exception.Data["FailureType"] = "AccountRequired";
            throw exception;
        }
    }
}
