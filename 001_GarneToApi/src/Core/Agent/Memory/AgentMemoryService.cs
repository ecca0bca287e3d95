/*
 * Keeps agent facts in a concurrent in-memory dictionary keyed by "category:key". It saves each
 * stored fact to an IAgentMemoryStore and removes evicted ones from it, and it serves the facts
 * both through IAgentMemoryService and as context items for an IContextProvider. Expiry uses
 * per-category TTLs: expired facts in auto-evictable categories are removed by a five-minute timer
 * and by sweeps in Count and the context calls, while other expired facts have their confidence
 * halved. A queue of keys gives an approximate least-recently-used order, used to trim the
 * dictionary to the configured maximum. NullAgentMemoryService is a no-op singleton with the same
 * interface.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Context;

namespace GarneTo.Api.Core.Agent.Memory;

public sealed class AgentMemoryService : IAgentMemoryService, IContextProvider, IDisposable
{
    /// <summary>
    /// Values are immutable records; changes replace them through with-expressions and
    /// compare-and-swap TryUpdate calls.
    /// </summary>
    private readonly ConcurrentDictionary<string, AgentMemoryFact> _facts = new();
    /// <summary>
    /// Holds keys with duplicates: each Store, Retrieve and rehydrated fact appends one. Eviction
    /// dequeues from the front, so a key is removed when its oldest remaining entry comes up.
    /// Entries for keys already removed are skipped.
    /// </summary>
    private readonly ConcurrentQueue<string> _lruOrder = new();
    /// <summary>
    /// Serializes CompactLruOrder so two compactions cannot interleave their drain and refill of
    /// the queue.
    /// </summary>
    private readonly object _lruCompactLock = new();
    private readonly ILogger<AgentMemoryService> _logger;
    private readonly int _maxFacts;
    /// <summary>
    /// Lower bound for the halved confidence of expired facts in categories that are not
    /// auto-evicted.
    /// </summary>
    private readonly double _minConfidenceThreshold;
    private readonly Timer? _cleanupTimer;
    private readonly IAgentMemoryStore _store;
    /// <summary>
    /// Set by Dispose; each public member checks it first and returns an empty or default result.
    /// </summary>
    private bool _disposed;

    public AgentMemoryService(
        ILogger<AgentMemoryService> logger,
        AgentMemoryOptions? options = null,
        IAgentMemoryStore? store = null)
    {
        _logger = logger;

        options ??= new AgentMemoryOptions();

        _maxFacts = options.MaxFacts;
        _minConfidenceThreshold = options.MinConfidenceThreshold;
        // Without a store every Save, Remove and LoadAll does nothing, so memory lives only in
        // process.
        _store = store ?? NullAgentMemoryStore.Instance;
        // Runs before the timer is created, so the first sweep cannot overlap loading.
        RehydrateFromStore();

        // The instance is passed as timer state, so the static callback captures nothing; it first
        // fires after five minutes.
        _cleanupTimer = new Timer(
            static state => ((AgentMemoryService)state!).EvictExpired(),
            this,
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(5));
    }

    public void Store(
        string key,
        string value,
        string category,
        string sourceTool,
        string sourceFile,
        string evidenceSnippet,
        string? sourceCommit = null,
        double confidence = 1.0,
        string? sourceFileHash = null)
    {
        if (_disposed) return;

        // The same key in two categories gives two facts, e.g. key "db" in category "schema"
        // becomes "schema:db".
        var normalizedKey = NormalizeKey(key, category);
        var fact = new AgentMemoryFact
        {
            Key = normalizedKey,
            Value = value,
            Category = category,
            SourceTool = sourceTool,
            SourceFile = sourceFile,
            SourceCommit = sourceCommit ?? string.Empty,
            EvidenceSnippet = evidenceSnippet,
            CreatedAt = DateTime.UtcNow,
            LastAccessedAt = DateTime.UtcNow,
            AccessCount = 1,
            Confidence = Math.Clamp(confidence, 0, 1),
            SourceFileHash = sourceFileHash ?? string.Empty
        };

        // A repeated key replaces the old fact outright, resetting CreatedAt (and so its TTL) and
        // AccessCount to 1.
        var added = _facts.TryAdd(normalizedKey, fact);
        if (!added && _facts.TryGetValue(normalizedKey, out var existing))
        {
            // Succeeds only if the stored value is still the one just read; otherwise a concurrent
            // write stays in place.
            _facts.TryUpdate(normalizedKey, fact, existing);
        }

        _lruOrder.Enqueue(normalizedKey);
        // Compacts once the queue holds more than twice as many entries as facts, e.g. 7 entries
        // for 3 facts.
        if (_lruOrder.Count > 2 * _facts.Count) CompactLruOrder();
        // Saved before LRU trimming; if the new fact is trimmed at once, its Remove follows this
        // Save.
        _store.Save(fact);

        EvictLruIfNeeded();
    }

    public AgentMemoryFact? Retrieve(string key)
    {
        if (_disposed) return null;

        // Looks the key up as given, with no normalization, so callers pass the "category:key"
        // form built by Store.
        if (_facts.TryGetValue(key, out var fact))
        {
            if (IsExpired(fact))
            {
                // Removes any expired fact found here whatever its category, unlike the sweep,
                // which only removes auto-evictable ones.
                Evict(key);
                return null;
            }

            var updated = fact with
            {
                LastAccessedAt = DateTime.UtcNow,
                AccessCount = fact.AccessCount + 1
            };
            // If another thread replaced the fact meanwhile, this update is dropped but the caller
            // still gets the updated copy; access stats are not saved to the store.
            _facts.TryUpdate(key, updated, fact);
            _lruOrder.Enqueue(key);
            if (_lruOrder.Count > 2 * _facts.Count) CompactLruOrder();

            return updated;
        }

        return null;
    }

    public IReadOnlyList<AgentMemoryFact> Query(AgentMemoryQuery query)
    {
        if (_disposed) return Array.Empty<AgentMemoryFact>();

        var now = DateTime.UtcNow;
        // Expired facts are only hidden here, not removed.
        var filtered = _facts.Values
            .Where(f => !IsExpired(f, now));

        if (!string.IsNullOrWhiteSpace(query.Key))
            filtered = filtered.Where(f => f.Key.Contains(query.Key, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(query.Category))
            filtered = filtered.Where(f => f.Category.Equals(query.Category, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(query.SearchText))
            filtered = filtered.Where(f =>
                f.Value.Contains(query.SearchText, StringComparison.OrdinalIgnoreCase) ||
                f.EvidenceSnippet.Contains(query.SearchText, StringComparison.OrdinalIgnoreCase));

        // Applied even when no other filter is set; results rank by confidence, then most recent
        // access, capped at MaxResults.
        filtered = filtered.Where(f => f.Confidence >= query.MinConfidence);

        return filtered
            .OrderByDescending(f => f.Confidence)
            .ThenByDescending(f => f.LastAccessedAt)
            .Take(query.MaxResults)
            .ToList();
    }

    public bool Exists(string key)
    {
        if (_disposed) return false;

        if (_facts.TryGetValue(key, out var fact))
        {
            if (IsExpired(fact))
            {
                Evict(key);
                return false;
            }
            return true;
        }

        return false;
    }

    private void RehydrateFromStore()
    {
        var now = DateTime.UtcNow;
        var restored = 0;
        var expired = 0;

        foreach (var fact in _store.LoadAll())
        {
            // Uses <= while IsExpired uses >, so a fact exactly at its TTL is dropped on load but
            // kept at runtime. As in the runtime sweep, only auto-evicted categories are dropped.
            if (fact.CreatedAt.Add(AgentMemoryCategories.ResolveTtl(fact.Category)) <= now
                && AgentMemoryCategories.ShouldAutoEvict(fact.Category))
            {
                _store.Remove(fact.Key);
                expired++;
                continue;
            }

            // When the store yields a key twice, the first copy wins.
            if (_facts.TryAdd(fact.Key, fact))
            {
                // Facts enter the queue in load order, which becomes the initial eviction order.
                _lruOrder.Enqueue(fact.Key);
                restored++;
            }
        }

        if (restored > 0 || expired > 0)
        {
            _logger.LogInformation(
                "Restored agent memory from disk. restored={Restored} expired={Expired}",
                restored,
                expired);
        }

        // Trims to MaxFacts after loading, also removing the trimmed facts from the store.
        EvictLruIfNeeded();
    }

    public void Evict(string key)
    {
        if (_disposed) return;

        if (_facts.TryRemove(key, out var fact))
        {
            _store.Remove(key);
            _logger.LogDebug("Evicted memory fact: {Key} (category={Category})", fact.Key, fact.Category);
        }
    }

    public void EvictByCategory(string category)
    {
        if (_disposed) return;

        // Case-insensitive category match; their queue entries stay and are skipped when dequeued.
        var keysToRemove = _facts.Values
            .Where(f => f.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
            .Select(f => f.Key)
            .ToList();

        foreach (var key in keysToRemove)
        {
            _facts.TryRemove(key, out _);
            _store.Remove(key);
        }

        _logger.LogDebug("Evicted {Count} memory facts in category: {Category}", keysToRemove.Count, category);
    }

    public void Clear()
    {
        if (_disposed) return;

        _facts.Clear();
        _store.Clear();
        while (_lruOrder.TryDequeue(out _)) { }
        _logger.LogDebug("Cleared all memory facts");
    }

    public int Count
    {
        get
        {
            if (_disposed) return 0;
            // Sweeps first, so the count excludes expired auto-evictable facts.
            EvictExpiredIfNeeded();
            return _facts.Count;
        }
    }

    public IReadOnlyList<string> GetExpiredCategories()
    {
        if (_disposed) return Array.Empty<string>();

        var now = DateTime.UtcNow;
        // Reports categories with expired auto-evictable facts that no sweep has removed yet.
        return _facts.Values
            .Where(f => IsExpired(f, now) && AgentMemoryCategories.ShouldAutoEvict(f.Category))
            .Select(f => f.Category)
            .Distinct()
            .ToList();
    }

    // IContextProvider implementation
    public ContextCategory Category => ContextCategory.Memory;

    public string ProviderName => "AgentMemory";

    public int GetEstimatedTokens()
    {
        if (_disposed) return 0;
        EvictExpiredIfNeeded();
        return TokenEstimator.Estimate(_facts.Values.Select(f => f.Value), ContentKind.English);
    }

    public IReadOnlyList<ContextItem> GetItems()
    {
        if (_disposed) return Array.Empty<ContextItem>();
        EvictExpiredIfNeeded();
        // Confidence becomes the importance score that TryCompress ranks by.
        return _facts.Values.Select(fact => new ContextItem
        {
            Id = fact.Key,
            Content = fact.Value,
            EstimatedTokens = TokenEstimator.Estimate(fact.Value, ContentKind.English),
            ImportanceScore = fact.Confidence,
            IsRequired = false,
            Metadata = new Dictionary<string, string>
            {
                ["category"] = fact.Category,
                ["sourceTool"] = fact.SourceTool,
                ["sourceFile"] = fact.SourceFile,
                ["sourceCommit"] = fact.SourceCommit,
                ["evidenceSnippet"] = fact.EvidenceSnippet,
                ["createdAt"] = fact.CreatedAt.ToString("O"),
                ["lastAccessedAt"] = fact.LastAccessedAt.ToString("O"),
                ["accessCount"] = fact.AccessCount.ToString(),
                ["confidence"] = fact.Confidence.ToString("F4")
            }
        }).ToList();
    }

    public bool TryCompress(int targetTokens, out IReadOnlyList<ContextItem> compressed)
    {
        // Left empty whenever the method returns false before the fit check.
        compressed = Array.Empty<ContextItem>();

        if (_disposed || targetTokens <= 0) return false;
        EvictExpiredIfNeeded();

        var items = GetItems();
        if (items.Count == 0) return false;

        var totalTokens = TokenEstimator.Estimate(items);
        if (totalTokens <= targetTokens)
        {
            compressed = items;
            // Returns false because nothing had to be cut; compressed still holds every item.
            return false;
        }

        var sorted = items.OrderBy(i => i.ImportanceScore).ToList();

        var remaining = targetTokens;
        var result = new List<ContextItem>();

        // Greedy pass by descending importance: an item that does not fit is skipped while smaller
        // later ones may still fit, and the first item is always taken even if it alone exceeds
        // the target.
        foreach (var item in sorted.OrderByDescending(i => i.ImportanceScore))
        {
            var itemTokens = item.EstimatedTokens > 0 ? item.EstimatedTokens : TokenEstimator.Estimate(item.Content, ContentKind.English);
            var newRemaining = remaining - itemTokens;

            if (newRemaining >= 0 || result.Count == 0)
            {
                result.Add(item);
                remaining = newRemaining;
            }
        }

        // Only reached when the first item alone overran the target, since later items are added
        // only with a non-negative remainder; e.g. target 100 against 250 tokens gives ratio 0.4,
        // so 1000 characters are cut to 400 plus "...". No item is cut below 10 characters.
        if (remaining < 0 && result.Count > 0)
        {
            var totalResultTokens = TokenEstimator.Estimate(result);
            var ratio = (double)targetTokens / Math.Max(1, totalResultTokens);
            var truncated = new List<ContextItem>();
            foreach (var item in result)
            {
                var maxLength = (int)(item.Content.Length * ratio);
                var content = item.Content.Length > Math.Max(10, maxLength)
                    ? item.Content[..Math.Max(10, maxLength)] + "..."
                    : item.Content;

                truncated.Add(item with { Content = content, EstimatedTokens = TokenEstimator.Estimate(content, ContentKind.English) });
            }
            compressed = truncated;
        }
        else
        {
            compressed = result;
        }

        return true;
    }

    public void Dispose()
    {
        if (_disposed) return;

        _disposed = true;
        // Only the in-memory facts are cleared; the store keeps them, so a new instance reloads
        // them.
        _cleanupTimer?.Dispose();
        _facts.Clear();
    }

    private static string NormalizeKey(string key, string category)
    {
        return $"{category}:{key}";
    }

    private static bool IsExpired(AgentMemoryFact fact)
    {
        return IsExpired(fact, DateTime.UtcNow);
    }

    private static bool IsExpired(AgentMemoryFact fact, DateTime now)
    {
        var maxAge = AgentMemoryCategories.ResolveTtl(fact.Category);
        return (now - fact.CreatedAt) > maxAge;
    }

    private void EvictExpiredIfNeeded()
    {
        var now = DateTime.UtcNow;
        var keysToRemove = _facts.Values
            .Where(f => IsExpired(f, now))
            .Select(f => f.Key)
            .ToList();

        foreach (var key in keysToRemove)
        {
            // Re-reads the fact, since it may have been removed or replaced since the snapshot.
            if (_facts.TryGetValue(key, out var fact) && AgentMemoryCategories.ShouldAutoEvict(fact.Category))
            {
                _facts.TryRemove(key, out _);
                _store.Remove(key);
                _logger.LogTrace("Auto-evicted expired fact: {Key} (category={Category})", key, fact.Category);
            }
            else if (fact != null)
            {
                // For non-evictable categories, just mark as lower confidence
                var updated = fact with
                {
                    Confidence = Math.Max(fact.Confidence * 0.5, _minConfidenceThreshold)
                };
                // CreatedAt is unchanged, so the fact stays expired and is halved again on each
                // sweep: with a floor of 0.3, confidence 0.8 becomes 0.4, then 0.3. The lowered
                // value is not saved to the store.
                _facts.TryUpdate(key, updated, fact);
            }
        }
    }

    private void EvictLruIfNeeded()
    {
        // A MaxFacts of zero or less turns the size limit off.
        if (_maxFacts <= 0) return;
        // Also stops when the queue runs dry, so a count above the limit cannot loop forever.
        while (_facts.Count > _maxFacts && _lruOrder.TryDequeue(out var oldestKey))
        {
            if (_facts.TryRemove(oldestKey, out var evicted))
            {
                _store.Remove(oldestKey);
                _logger.LogTrace("LRU evicted fact: {Key} (category={Category})", evicted.Key, evicted.Category);
            }
        }
    }

    private void CompactLruOrder()
    {
        lock (_lruCompactLock)
        {
            // Keeps the first entry of each live key in order, the one the LRU scan would evict at.
            var entries = new List<string>();
            while (_lruOrder.TryDequeue(out var entry)) entries.Add(entry);
            var seen = new HashSet<string>();
            foreach (var key in entries)
            {
                // Drops entries for removed keys and every later duplicate of a live key.
                if (_facts.ContainsKey(key) && seen.Add(key)) _lruOrder.Enqueue(key);
            }
        }
    }

    private void EvictExpired()
    {
        try
        {
            // An exception escaping a timer callback is unhandled on the thread pool, so it is
            // logged here instead.
            EvictExpiredIfNeeded();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error during periodic memory cleanup");
        }
    }
}

/// <summary>
/// Singleton that stores nothing: lookups find nothing, queries return empty lists and Count is
/// zero.
/// </summary>
public sealed class NullAgentMemoryService : IAgentMemoryService
{
    public static readonly NullAgentMemoryService Instance = new();

    private NullAgentMemoryService() { }

    public void Store(
        string key,
        string value,
        string category,
        string sourceTool,
        string sourceFile,
        string evidenceSnippet,
        string? sourceCommit = null,
        double confidence = 1.0,
        string? sourceFileHash = null)
    { }

    public AgentMemoryFact? Retrieve(string key) => null;

    public IReadOnlyList<AgentMemoryFact> Query(AgentMemoryQuery query) => Array.Empty<AgentMemoryFact>();

    public bool Exists(string key) => false;

    public void Evict(string key) { }

    public void EvictByCategory(string category) { }

    public void Clear() { }

    public int Count => 0;

    public IReadOnlyList<string> GetExpiredCategories() => Array.Empty<string>();
}
