/*
 * Remembers, per session key, which category and scope pairs have been granted, using concurrent
 * dictionaries with ignored byte values as thread-safe sets.
 */
using System.Collections.Concurrent;

namespace GarneTo.Api.Core.Agent.Approval;

public sealed class SessionGrantStore : ISessionGrantStore
{
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<(ActionCategory Category, ActionScope Scope), byte>> _grants =
        new(StringComparer.Ordinal);

    public IReadOnlySet<(ActionCategory Category, ActionScope Scope)> Get(string sessionKey) =>
        string.IsNullOrWhiteSpace(sessionKey) || !_grants.TryGetValue(sessionKey, out var grants)
            ? new HashSet<(ActionCategory, ActionScope)>()
            : grants.Keys.ToHashSet();

    public void Add(string sessionKey, IEnumerable<ActionPart> parts)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionKey);
        ArgumentNullException.ThrowIfNull(parts);
        var grants = _grants.GetOrAdd(sessionKey, _ => new ConcurrentDictionary<(ActionCategory, ActionScope), byte>());
        foreach (var part in parts)
        {
            // Pairs already granted are left as they are, so adding the same part twice has no
            // effect.
            grants.TryAdd((part.Category, part.Scope), 0);
        }
    }

    public void Clear(string sessionKey) => _grants.TryRemove(sessionKey, out _);
}
