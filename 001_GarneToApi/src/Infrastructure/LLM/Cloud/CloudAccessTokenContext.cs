/*
 * Holds an access token and a role for each async flow, so each logical call chain sees its own
 * values without locking. Begin stores trimmed values, with blank input stored as null. It returns
 * a scope whose disposal restores the earlier values, so nested Begin calls should be disposed in
 * reverse order.
 */
namespace GarneTo.Api.Infrastructure.LLM.Cloud;

public sealed class CloudAccessTokenContext : ICloudAccessTokenContext
{
    private readonly AsyncLocal<string?> _current = new();
    private readonly AsyncLocal<string?> _role = new();

    public string? CurrentAccessToken => _current.Value;

    public string? Role => _role.Value;

    public IDisposable Begin(string? accessToken, string? role = null)
    {
        var previous = _current.Value;
        var previousRole = _role.Value;
        _current.Value = Normalize(accessToken);
        _role.Value = Normalize(role);
        return new Scope(this, previous, previousRole);
    }

    private static string? Normalize(string? token)
        => string.IsNullOrWhiteSpace(token) ? null : token.Trim();

    private sealed class Scope : IDisposable
    {
        private CloudAccessTokenContext _owner;
        private string? _previous;
        private string? _previousRole;
        private int _disposed;

        public Scope(CloudAccessTokenContext owner, string? previous, string? previousRole)
        {
            _owner = owner;
            _previous = previous;
            _previousRole = previousRole;
        }

        public void Dispose()
        {
            // The interlocked exchange makes the restore happen once, even when Dispose runs twice
            // or from two threads at once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _owner._current.Value = _previous;
                _owner._role.Value = _previousRole;
            }
        }
    }
}
