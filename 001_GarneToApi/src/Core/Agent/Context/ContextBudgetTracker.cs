/*
 * Keeps the latest budget snapshot per session key, capped near 512 sessions. Each Publish stamps
 * its entry from a counter shared across threads, and overflow evicts the lowest stamps, that is,
 * the least recently published sessions.
 */
using System.Collections.Concurrent;

namespace GarneTo.Api.Core.Agent.Context;

public sealed class ContextBudgetTracker : IContextBudgetTracker
{
    private const int MaxTrackedSessions = 512;

    private readonly ConcurrentDictionary<string, Entry> _budgets = new(StringComparer.Ordinal);
    private long _sequence;

    public void Publish(string sessionKey, ContextBudgetSnapshot budget)
    {
        if (string.IsNullOrWhiteSpace(sessionKey) || budget is null)
        {
            return;
        }

        // Interlocked keeps stamps unique under concurrent publishes; republishing a key replaces
        // its entry with a newer stamp.
        var sequence = Interlocked.Increment(ref _sequence);
        _budgets[sessionKey] = new Entry(budget, sequence);

        if (_budgets.Count > MaxTrackedSessions)
        {
            TrimOldest();
        }
    }

    public ContextBudgetSnapshot? TryGet(string sessionKey)
    {
        if (string.IsNullOrWhiteSpace(sessionKey) || !_budgets.TryGetValue(sessionKey, out var entry))
        {
            return null;
        }

        return entry.Budget;
    }

    private void TrimOldest()
    {
        var excess = _budgets.Count - MaxTrackedSessions;
        if (excess <= 0)
        {
            return;
        }

        // Removes the excess plus 51 more (512 / 10 in integer math): 513 entries trims 52,
        // leaving 461, so later publishes skip trimming for a while.
        var toRemove = excess + (MaxTrackedSessions / 10);
        var oldestKeys = _budgets
            .OrderBy(kvp => kvp.Value.Sequence)
            .Take(toRemove)
            .Select(kvp => kvp.Key)
            .ToList();

        foreach (var key in oldestKeys)
        {
            _budgets.TryRemove(key, out _);
        }
    }

    private sealed record Entry(ContextBudgetSnapshot Budget, long Sequence);
}
