using System.Collections.Concurrent;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Remembers the delivery-critical contract of an orchestration that paused at a blocker, so the
/// next follow-up turn with the same objective resumes it instead of replanning.
/// <para>
/// The store holds in-process state only.
/// </para>
/// </summary>
public sealed class PausedDeliveryContractStore
{
    /// <summary>How long a paused contract stays resumable; older entries are discarded.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Keys compare ordinally, so session ids are case-sensitive while objectives already arrive
    /// lower-cased from BuildKey.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly Func<DateTimeOffset> _clock;

    public PausedDeliveryContractStore(Func<DateTimeOffset>? clock = null)
    {
        // The clock is injectable so expiry can be tested without waiting; by default it reads UTC
        // time.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Stores the contract of a run that ended paused, keyed by session and objective. Nothing is
    /// remembered when the session, the objective or the contract is missing.
    /// </summary>
    public void Remember(string? sessionId, string? objective, CanonicalIntentSummary? contract)
    {
        var key = BuildKey(sessionId, objective);
        if (key is null || contract is null)
        {
            return;
        }

        // A later pause for the same session and objective overwrites the earlier contract and
        // restarts its lifetime.
        _entries[key] = new Entry(contract, _clock());
        // Pruning runs only on writes, so expired entries from idle sessions linger until the next
        // Remember.
        PruneExpired();
    }

    /// <summary>
    /// Returns the paused contract for this session and objective when one is stored and still
    /// fresh, consuming it so it resumes exactly once. A follow-up with a different objective does
    /// not resume.
    /// </summary>
    public CanonicalIntentSummary? TryResume(string? sessionId, string? objective)
    {
        var key = BuildKey(sessionId, objective);
        // The entry is removed before the freshness check, so an expired contract is discarded and
        // a second call for the same key returns null.
        if (key is null || !_entries.TryRemove(key, out var entry))
        {
            return null;
        }

        // Exactly twenty minutes after storing still resumes; one tick later does not.
        return _clock() - entry.StoredAt <= Lifetime
            ? entry.Contract
            : null;
    }

    private static string? BuildKey(string? sessionId, string? objective)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(objective))
        {
            return null;
        }

        // The unit separator keeps session and objective apart, and the objective is trimmed and
        // lower-cased so "Fix Build " and "fix build" resume the same contract.
        return string.Concat(sessionId.Trim(), "\u001F", objective.Trim().ToLowerInvariant());
    }

    private void PruneExpired()
    {
        var now = _clock();
        // Enumerating a ConcurrentDictionary while removing from it does not throw, though entries
        // added concurrently may or may not be seen.
        foreach (var pair in _entries)
        {
            if (now - pair.Value.StoredAt > Lifetime)
            {
                _entries.TryRemove(pair.Key, out _);
            }
        }
    }

    private sealed record Entry(CanonicalIntentSummary Contract, DateTimeOffset StoredAt);
}
