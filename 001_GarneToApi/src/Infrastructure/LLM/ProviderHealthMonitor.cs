using System.Collections.Concurrent;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Since is when the first failure in the current streak happened, LastFailure is the most recent
/// one, and Failures counts the whole streak.
/// </summary>
public sealed record ProviderProblem(string Provider, string Kind, DateTimeOffset Since, DateTimeOffset LastFailure, int Failures);

/// <summary>
/// What is currently wrong with a provider's key or balance.
///
/// Fed from real request outcomes rather than a polled probe: a probe would spend the user's (or, for
/// the managed service, *our*) quota on a free call, and a key can be valid at the moment it is
/// probed while the next request is still refused. The healthy answer stays silent — a banner that
/// claimed everything is fine would become wallpaper and stop meaning anything.
/// </summary>
public sealed class ProviderHealthMonitor
{
    private readonly Func<DateTimeOffset> _clock;
    private readonly ConcurrentDictionary<string, ProviderProblem> _problems = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The clock can be injected so tests can fix timestamps.
    /// </summary>
    public ProviderHealthMonitor(Func<DateTimeOffset>? clock = null) => _clock = clock ?? (static () => DateTimeOffset.UtcNow);

    /// <summary>
    /// Record a failure. An invalid request says nothing about the configured credential, so it is
    /// not recorded.
    /// </summary>
    public void RecordFailure(string provider, string kind, string? displayName = null)
    {
        // Blank kinds are ignored as well.
        if (string.IsNullOrWhiteSpace(kind) || kind == ProviderFailureClassification.InvalidRequest) return;

        var now = _clock();
        // On repeat failures the kind is overwritten by the latest one, while Since and the
        // display name keep their first values.
        _problems.AddOrUpdate(
            provider,
            _ => new ProviderProblem(displayName ?? provider, kind, now, now, 1),
            (_, existing) => existing with { Kind = kind, LastFailure = now, Failures = existing.Failures + 1 });
    }

    /// <summary>A successful request proves the key works, so whatever was wrong is no longer true.</summary>
    public void RecordSuccess(string provider) => _problems.TryRemove(provider, out _);

    /// <summary>
    /// Returns a snapshot, with the most recently failing provider first.
    /// </summary>
    public IReadOnlyList<ProviderProblem> Current() =>
        _problems.Values.OrderByDescending(problem => problem.LastFailure).ToArray();
}
