namespace GarneTo.Api.Core.Agent.Memory;

/// <summary>
/// Represents a memory entry with tier membership and promotion/demotion tracking.
/// </summary>
public sealed record TieredMemoryEntry
{
    /// <summary>
    /// Gets the underlying memory fact.
    /// </summary>
    public AgentMemoryFact? Fact { get; init; }

    /// <summary>
    /// Gets the current tier this memory belongs to.
    /// </summary>
    public MemoryTier Tier { get; init; } = MemoryTier.SemanticMemory;

    /// <summary>
    /// Gets when this entry was last promoted to a higher tier.
    /// </summary>
    public DateTime LastPromotedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Gets when this entry was last demoted to a lower tier.
    /// </summary>
    public DateTime LastDemotedAt { get; init; } = DateTime.MinValue;

    /// <summary>
    /// Gets how many times this entry has been accessed.
    /// </summary>
    public int AccessCount { get; init; }

    /// <summary>
    /// Gets the confidence score combining recency and frequency.
    /// </summary>
    public double Confidence { get; init; } = 1.0;
}

/// <summary>
/// Configuration for tiered memory behavior.
/// </summary>
public sealed record TieredMemoryConfig
{
    /// <summary>
    /// Maximum entries per tier (capacity limits).
    /// </summary>
    public IReadOnlyDictionary<MemoryTier, int> MaxEntriesPerTier { get; init; } = new Dictionary<MemoryTier, int>
    {
        [MemoryTier.ActiveWorkingSet] = 10,
        [MemoryTier.EpisodicSummary] = 25,
        [MemoryTier.SemanticMemory] = 100,
        [MemoryTier.ColdArchive] = 500
    };

    /// <summary>
    /// Number of consecutive accesses before promoting to higher tier.
    /// </summary>
    public int PromotionAccessThreshold { get; init; } = 3;

    /// <summary>
    /// Confidence threshold for promoting to higher tier.
    /// </summary>
    public double PromotionConfidenceThreshold { get; init; } = 0.7;

    /// <summary>
    /// Age threshold in days for demoting to lower tier.
    /// </summary>
    public double DemotionAgeDays { get; init; } = 1.0;

    /// <summary>
    /// Default configuration.
    /// </summary>
    public static readonly TieredMemoryConfig Default = new();
}

/// <summary>
/// Provides tiered memory retrieval: working set → episodic → semantic → cold archive.
/// </summary>
public sealed class TieredMemoryManager
{
    /// <summary>
    /// Every tier shares this one store; the "t0:".."t3:" key prefix alone tells the tiers apart.
    /// </summary>
    private readonly IAgentMemoryService _memoryService;
    private readonly Core.Agent.Session.ISemanticProjectMemory _semanticProjectMemory;
    private readonly TieredMemoryConfig _config;

    public TieredMemoryManager(
        IAgentMemoryService memoryService,
        Core.Agent.Session.ISemanticProjectMemory semanticProjectMemory,
        TieredMemoryConfig? config = null)
    {
        _memoryService = memoryService;
        _semanticProjectMemory = semanticProjectMemory;
        // A null config falls back to the shared Default instance, whose capacities are 10, 25,
        // 100 and 500.
        _config = config ?? TieredMemoryConfig.Default;
    }

    /// <summary>
    /// Store a memory fact in the appropriate tier.
    /// </summary>
    public void Store(string key, string value, MemoryTier tier, string category,
        string sourceTool, string sourceFile, string evidenceSnippet,
        string? sourceCommit = null, double confidence = 1.0)
    {
        // The caller's key is stored with a tier prefix, so "build" in the working set becomes
        // "t0:build".
        var tieredKey = BuildTieredKey(key, tier);
        _memoryService.Store(tieredKey, value, category, sourceTool, sourceFile,
            evidenceSnippet, sourceCommit, confidence);

        // Also store in the semantic tier for semantic search
        if (tier is MemoryTier.ActiveWorkingSet or MemoryTier.EpisodicSummary)
        {
            // Working-set and episodic facts get a second copy under "t2:" so semantic search
            // finds them; the copy stays after the hot entry is demoted or evicted.
            _memoryService.Store(BuildTieredKey(key, MemoryTier.SemanticMemory), value, category,
                sourceTool, sourceFile, evidenceSnippet, sourceCommit, confidence);
        }
    }

    /// <summary>
    /// Retrieve a memory fact from a specific tier.
    /// </summary>
    public AgentMemoryFact? Retrieve(string key, MemoryTier tier)
    {
        return _memoryService.Retrieve(BuildTieredKey(key, tier));
    }

    /// <summary>
    /// Query memory facts across tiers, working down from fastest to slowest.
    /// </summary>
    public IReadOnlyList<TieredMemoryEntry> Query(AgentMemoryQuery query)
    {
        var results = new List<TieredMemoryEntry>();

        // Query each tier in order of speed (working set → semantic → cold)
        foreach (var tier in new[]
        {
            MemoryTier.ActiveWorkingSet,
            MemoryTier.EpisodicSummary,
            MemoryTier.SemanticMemory,
            MemoryTier.ColdArchive
        })
        {
            // The key is rewritten per tier, so the caller passes the bare key; a null key leaves
            // the query unfiltered by key.
            var tieredQuery = query with
            {
                Key = query.Key is not null ? BuildTieredKey(query.Key, tier) : null
            };

            // With a null key every tier runs the same unfiltered query, so only facts carrying
            // this tier's prefix are kept under this tier label. The store keys facts as
            // "category:key", so the prefix follows the category.
            var facts = _memoryService.Query(tieredQuery);
            foreach (var fact in facts)
            {
                if (!fact.Key.StartsWith(fact.Category + ":" + GetTierPrefix(tier), StringComparison.Ordinal))
                    continue;

                results.Add(new TieredMemoryEntry
                {
                    Fact = fact,
                    Tier = tier,
                    AccessCount = fact.AccessCount,
                    Confidence = fact.Confidence
                });
            }
        }

        return results;
    }

    /// <summary>
    /// Promote a memory entry to a higher tier based on access patterns.
    /// </summary>
    public void Promote(string key, MemoryTier fromTier)
    {
        if (fromTier == MemoryTier.ActiveWorkingSet)
            return; // Already at highest tier

        // Lower enum values are hotter tiers, so promotion subtracts one, e.g. SemanticMemory goes
        // to EpisodicSummary.
        var toTier = (MemoryTier)((int)fromTier - 1);
        // A missing source fact makes promotion a no-op.
        var fact = _memoryService.Retrieve(BuildTieredKey(key, fromTier));
        if (fact is null)
            return;

        // Store in higher tier
        _memoryService.Store(
            BuildTieredKey(key, toTier),
            fact.Value,
            fact.Category,
            fact.SourceTool,
            fact.SourceFile,
            fact.EvidenceSnippet,
            fact.SourceCommit,
            fact.Confidence);
    }

    /// <summary>
    /// Demote a memory entry to a lower tier when no longer actively needed.
    /// </summary>
    public void Demote(string key, MemoryTier fromTier)
    {
        // Demoting from the coldest tier removes the fact outright instead of moving it.
        if (fromTier == MemoryTier.ColdArchive)
        {
            // Archive completely
            _memoryService.Evict(BuildTieredKey(key, fromTier));
            return;
        }

        // Demotion adds one to the enum value, the opposite of Promote.
        var toTier = (MemoryTier)((int)fromTier + 1);
        var fact = _memoryService.Retrieve(BuildTieredKey(key, fromTier));
        if (fact is null)
            return;

        // Copy to lower tier then evict from current tier
        _memoryService.Store(
            BuildTieredKey(key, toTier),
            fact.Value,
            fact.Category,
            fact.SourceTool,
            fact.SourceFile,
            fact.EvidenceSnippet,
            fact.SourceCommit,
            fact.Confidence);

        // Eviction runs only after the copy is stored, so a failure between the two steps leaves a
        // duplicate rather than a lost fact.
        _memoryService.Evict(BuildTieredKey(key, fromTier));
    }

    /// <summary>
    /// Run promotion/demotion logic based on access patterns and age.
    /// </summary>
    public void RunMaintenance()
    {
        foreach (MemoryTier tier in new[]
        {
            MemoryTier.ActiveWorkingSet,
            MemoryTier.EpisodicSummary,
            MemoryTier.SemanticMemory,
            MemoryTier.ColdArchive
        })
        {
            // The query has no tier filter, so it fetches all facts and filters by prefix below.
            var facts = _memoryService.Query(new AgentMemoryQuery
            {
                MaxResults = int.MaxValue
            });

            foreach (var fact in facts)
            {
                // The fact list covers all tiers, so entries from other tiers are skipped here.
                if (!fact.Key.StartsWith(GetTierPrefix(tier), StringComparison.Ordinal))
                    continue;

                var baseKey = StripTierPrefix(fact.Key, tier);

                // Promote frequently accessed entries
                if (tier != MemoryTier.ActiveWorkingSet &&
                    fact.AccessCount >= _config.PromotionAccessThreshold &&
                    fact.Confidence >= _config.PromotionConfidenceThreshold)
                {
                    // Promotion copies without evicting, so a promoted fact stays in its old tier
                    // as well.
                    Promote(baseKey, tier);
                }

                // Demote old entries
                var age = DateTime.UtcNow - fact.CreatedAt;
                // Age comes from CreatedAt, and promotion does not reset it, so a fact can be
                // promoted and demoted in the same pass; with the 1.0 default anything older than
                // 24 hours qualifies.
                if (age.TotalDays > _config.DemotionAgeDays &&
                    tier != MemoryTier.ColdArchive)
                {
                    Demote(baseKey, tier);
                }
            }
        }

        // Clean up expired categories
        var expiredCategories = _memoryService.GetExpiredCategories();
        foreach (var category in expiredCategories)
        {
            _memoryService.EvictByCategory(category);
        }
    }

    // ── Convenience methods for working set ──

    /// <summary>
    /// Get the current working set of frequently accessed facts.
    /// </summary>
    public IReadOnlyList<AgentMemoryFact> GetActiveWorkingSet()
    {
        // This applies the tier's capacity after the prefix filter on the unfiltered query.
        var results = _memoryService.Query(new AgentMemoryQuery
        {
            MaxResults = int.MaxValue
        });

        return results.Where(f => f.Key.StartsWith(GetTierPrefix(MemoryTier.ActiveWorkingSet), StringComparison.Ordinal))
            .Take(_config.MaxEntriesPerTier.GetValueOrDefault(MemoryTier.ActiveWorkingSet, 10))
            .ToList();
    }

    /// <summary>
    /// Get episodic summaries.
    /// </summary>
    public IReadOnlyList<AgentMemoryFact> GetEpisodicSummary()
    {
        var results = _memoryService.Query(new AgentMemoryQuery
        {
            MaxResults = int.MaxValue
        });

        return results.Where(f => f.Key.StartsWith(GetTierPrefix(MemoryTier.EpisodicSummary), StringComparison.Ordinal))
            .Take(_config.MaxEntriesPerTier.GetValueOrDefault(MemoryTier.EpisodicSummary, 25))
            .ToList();
    }

    /// <summary>
    /// Query semantic memory with ranked results.
    /// </summary>
    public IReadOnlyList<AgentMemoryFact> QuerySemanticMemory(string searchText, int maxResults = 10)
    {
        var results = _memoryService.Query(new AgentMemoryQuery
        {
            SearchText = searchText,
            MaxResults = maxResults,
            MinConfidence = 0.3
        });

        // Cold-archive facts are left out of semantic results; facts below 0.3 confidence are
        // already dropped by the query.
        return results.Where(f => f.Key.StartsWith(GetTierPrefix(MemoryTier.SemanticMemory), StringComparison.Ordinal)
            || f.Key.StartsWith(GetTierPrefix(MemoryTier.ActiveWorkingSet), StringComparison.Ordinal)
            || f.Key.StartsWith(GetTierPrefix(MemoryTier.EpisodicSummary), StringComparison.Ordinal))
            .ToList();
    }

    // ── Helpers ──

    private static string BuildTieredKey(string key, MemoryTier tier)
    {
        return $"{GetTierPrefix(tier)}{key}";
    }

    /// <summary>
    /// Any unknown tier value maps to the semantic prefix.
    /// </summary>
    private static string GetTierPrefix(MemoryTier tier) => tier switch
    {
        MemoryTier.ActiveWorkingSet => "t0:",
        MemoryTier.EpisodicSummary => "t1:",
        MemoryTier.SemanticMemory => "t2:",
        MemoryTier.ColdArchive => "t3:",
        _ => "t2:"
    };

    private static string StripTierPrefix(string key, MemoryTier tier)
    {
        var prefix = GetTierPrefix(tier);
        // A key without the prefix comes back unchanged.
        return key.StartsWith(prefix, StringComparison.Ordinal)
            ? key[prefix.Length..]
            : key;
    }
}
