/*
 * Holds one API key per provider id in a case-insensitive map, plus the id of the active provider,
 * with every read and write taken under one lock. Set adds, replaces or removes a key and keeps
 * the active id pointing at a stored provider or null. Select only switches to an id that already
 * has a key. Get looks a key up by trimmed id.
 */
namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>Transient local credentials. This store is intentionally process-local.</summary>
public sealed class InMemoryWorkerByokCredentialStore : IWorkerByokCredentialStore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _keys = new(StringComparer.OrdinalIgnoreCase);
    private string? _activeProviderId;

    public IReadOnlyList<string> ProviderIds { get { lock (_gate) return _keys.Keys.Order(StringComparer.OrdinalIgnoreCase).ToArray(); } }
    public string? ActiveProviderId { get { lock (_gate) return _activeProviderId; } }
    /// <summary>
    /// The id and key are trimmed before storing. The first key stored becomes active even when
    /// makeActive is false.
    /// </summary>
    public void Set(string providerId, string? apiKey, bool makeActive)
    {
        if (string.IsNullOrWhiteSpace(providerId)) throw new ArgumentException("Provider id is required.", nameof(providerId));
        var id = providerId.Trim();
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                _keys.Remove(id);
                if (string.Equals(_activeProviderId, id, StringComparison.OrdinalIgnoreCase))
                    _activeProviderId = _keys.Keys.Order(StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                return;
            }
            _keys[id] = apiKey.Trim();
            if (makeActive || _activeProviderId is null) _activeProviderId = id;
        }
    }
    public string? Get(string providerId)
    {
        if (string.IsNullOrWhiteSpace(providerId)) return null;
        lock (_gate) return _keys.GetValueOrDefault(providerId.Trim());
    }
    public void Select(string providerId)
    {
        if (string.IsNullOrWhiteSpace(providerId)) return;
        lock (_gate)
        {
            var id = providerId.Trim();
            if (_keys.ContainsKey(id)) _activeProviderId = id;
        }
    }
}
