/*
 * Keeps one worker access token with its expiry, guarded by a single lock. Set rejects blank
 * tokens and expiries not after now. GetValidToken drops the pair once the expiry is reached.
 */
namespace GarneTo.Api.Infrastructure.LLM.Cloud;

public sealed class InMemoryWorkerCloudAccessTokenStore(TimeProvider timeProvider) : IWorkerCloudAccessTokenStore
{
    private readonly object _sync = new();
    private string? _accessToken;
    private DateTimeOffset? _expiresAtUtc;

    public DateTimeOffset? ExpiresAtUtc
    {
        get
        {
            lock (_sync) return _expiresAtUtc;
        }
    }

    public bool Set(string accessToken, DateTimeOffset expiresAtUtc)
    {
        if (string.IsNullOrWhiteSpace(accessToken) || expiresAtUtc <= timeProvider.GetUtcNow()) return false;
        lock (_sync)
        {
            _accessToken = accessToken.Trim();
            _expiresAtUtc = expiresAtUtc;
            return true;
        }
    }

    public string? GetValidToken()
    {
        lock (_sync)
        {
            // An expiry equal to the current instant counts as expired. With no expiry stored, the
            // lifted comparison is false, so nothing changes.
            if (_expiresAtUtc <= timeProvider.GetUtcNow()) { _accessToken = null; _expiresAtUtc = null; }
            return _accessToken;
        }
    }

    public void Clear()
    {
        lock (_sync) { _accessToken = null; _expiresAtUtc = null; }
    }
}
