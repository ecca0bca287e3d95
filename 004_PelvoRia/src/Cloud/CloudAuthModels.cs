/*
 * Records holding cloud sign-in data, read from JSON by CloudAuthClient and consumed by the CLI
 * authenticator, plus the Task.Delay-based wait that the authenticator uses between polls.
 */
namespace PelvoRia.Cloud;

public sealed record CloudAccountUser(
    string Id,
    string Email,
    string DisplayName,
    string Role,
    string Status,
    bool EmailVerified,
    long Credits);

public sealed record CloudAccountTokens(
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAt,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAt,
    CloudAccountUser User);

public sealed record CloudDeviceStart(
    string DeviceCode,
    string UserCode,
    string VerificationUrl,
    DateTimeOffset ExpiresAt,
    int IntervalSeconds);

public sealed record CloudTokenPoll(CloudTokenPollStatus Status, CloudAccountTokens? Tokens = null);

public sealed class SystemAsyncDelay : IAsyncDelay
{
    /// <summary>
    /// Task.Delay ends with a cancellation exception when the token is cancelled, which stops the
    /// sign-in polling loop.
    /// </summary>
    public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);
}
