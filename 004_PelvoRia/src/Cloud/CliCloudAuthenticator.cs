/*
 * Signs the command line into the cloud account and passes the resulting access token to the
 * worker. LoginAsync runs a device sign-in: it asks the cloud for a code, prints it and opens the
 * browser, then polls until tokens arrive, stores them and hands them to the worker.
 * EnsureWorkerSessionAsync keeps an existing worker session, or else hands over stored tokens,
 * refreshing them first when they are near expiry. The null variant makes no calls and reports
 * false from both methods.
 */
using GarneTo.Contracts.Worker;
using PelvoRia.Worker;

namespace PelvoRia.Cloud;

public sealed class NullCliCloudAuthenticator : ICliCloudAuthenticator
{
    public static NullCliCloudAuthenticator Instance { get; } = new();

    public Task<bool> LoginAsync(WorkerClient worker, TextWriter output, CancellationToken cancellationToken)
        => Task.FromResult(false);

    public Task<bool> EnsureWorkerSessionAsync(WorkerClient worker, CancellationToken cancellationToken)
        => Task.FromResult(false);
}

public sealed class CliCloudAuthenticator : ICliCloudAuthenticator
{
    public CliCloudAuthenticator(
        ICloudAuthClient cloud,
        ICliCredentialStore credentials,
        IDeviceBrowser browser,
        IAsyncDelay delay)
    {
        this.cloud = cloud;
        this.credentials = credentials;
        this.browser = browser;
        this.delay = delay;
    }

    public async Task<bool> LoginAsync(WorkerClient worker, TextWriter output, CancellationToken cancellationToken)
    {
        var start = await cloud.StartDeviceSignInAsync(cancellationToken);
        await output.WriteLineAsync($"Open {start.VerificationUrl} and enter code {start.UserCode}.");
        await browser.OpenAsync(start.VerificationUrl, cancellationToken);

        // The deadline is checked before each wait, and the interval is floored at one second, so
        // an IntervalSeconds of 0 still waits one second between polls.
        while (DateTimeOffset.UtcNow < start.ExpiresAt)
        {
            await delay.WaitAsync(
                TimeSpan.FromSeconds(Math.Max(1, start.IntervalSeconds)),
                cancellationToken);

            var poll = await cloud.PollDeviceTokenAsync(start.DeviceCode, cancellationToken);
            // Any status other than Pending ends the loop, and tokens are then required, so a
            // finished poll without tokens throws instead of returning.
            if (poll.Status is not CloudTokenPollStatus.Pending)
            {
                if (poll.Tokens is null)
                {
                    throw new CloudAuthenticationException("Cloud sign-in returned no tokens.");
                }

                // Tokens are stored before the hand-off, so they stay saved even if the worker
                // rejects them and HandOffAsync throws.
                await credentials.SetAsync(poll.Tokens, cancellationToken);
                await HandOffAsync(worker, poll.Tokens, cancellationToken);
                await output.WriteLineAsync($"Signed in as {poll.Tokens.User.Email}.");
                return true;
            }
        }

        throw new CloudAuthenticationException("Sign-in timed out. Run garneto login to try again.");
    }

    public async Task<bool> EnsureWorkerSessionAsync(WorkerClient worker, CancellationToken cancellationToken)
    {
        if ((await worker.GetSessionStatusAsync(cancellationToken)).Available)
        {
            return true;
        }

        var tokens = await credentials.GetAsync(cancellationToken);
        if (tokens is null)
        {
            return false;
        }

        // Tokens expiring within 30 seconds are refreshed first; for example, an expiry 20 seconds
        // from now is not later than now plus 30, so a refresh runs.
        if (tokens.AccessTokenExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30))
        {
            var refreshed = await cloud.RefreshAsync(tokens.RefreshToken, cancellationToken);
            if (refreshed is null)
            {
                // A null refresh result clears the stored tokens and reports that no session could
                // be set.
                await credentials.ClearAsync(cancellationToken);
                return false;
            }

            tokens = refreshed;
            await credentials.SetAsync(tokens, cancellationToken);
        }

        await HandOffAsync(worker, tokens, cancellationToken);
        return true;
    }

    /// <summary>
    /// Only the access token and its expiry go to the worker; a response that is not accepted
    /// becomes a CloudAuthenticationException.
    /// </summary>
    private static async Task HandOffAsync(WorkerClient worker, CloudAccountTokens tokens, CancellationToken cancellationToken)
    {
        var result = await worker.SetSessionTokenAsync(
            new WorkerSessionTokenRequest(tokens.AccessToken, tokens.AccessTokenExpiresAt),
            cancellationToken);
        if (!result.Accepted)
        {
            throw new CloudAuthenticationException("The Worker rejected the cloud session token.");
        }
    }

    private ICloudAuthClient cloud;
    private ICliCredentialStore credentials;
    private IDeviceBrowser browser;
    private IAsyncDelay delay;
}
