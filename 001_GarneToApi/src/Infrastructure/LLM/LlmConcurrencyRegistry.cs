/*
 * Hands out one counting gate per provider id, shared by all callers, so requests wait only on
 * permits for their own provider. Ids are trimmed and lower-cased, and blank ids share the
 * "default" gate.
 */
using System.Collections.Concurrent;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Provider-scoped counting gates. Independent providers do not share a gate;
/// requests contend only within their own provider ID.
/// </summary>
public sealed class LlmConcurrencyRegistry
{
    private readonly ConcurrentDictionary<string, ProviderGate> _gates =
        new(StringComparer.OrdinalIgnoreCase);

    internal ProviderGate GetOrCreate(string? providerId, int maxConcurrentRequests)
    {
        var key = string.IsNullOrWhiteSpace(providerId)
            ? "default"
            : providerId.Trim().ToLowerInvariant();
        // The limit is fixed when a gate is first created: later calls with a different limit get
        // the existing gate unchanged, and zero or negative limits become 1.
        var normalizedLimit = Math.Max(1, maxConcurrentRequests);

        return _gates.GetOrAdd(
            key,
            _ => new ProviderGate(normalizedLimit));
    }

    internal sealed class ProviderGate
    {
        private int _activeCount;

        public ProviderGate(int maxConcurrentRequests)
        {
            MaxConcurrentRequests = maxConcurrentRequests;
            Semaphore = new SemaphoreSlim(maxConcurrentRequests, maxConcurrentRequests);
        }

        public int MaxConcurrentRequests { get; }

        public SemaphoreSlim Semaphore { get; }

        public int ActiveCount => Volatile.Read(ref _activeCount);

        public int IncrementActive() => Interlocked.Increment(ref _activeCount);

        public int DecrementActive() => Interlocked.Decrement(ref _activeCount);
    }
}
