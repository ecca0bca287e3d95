namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Provider-scoped bounded concurrency and rate-limit handling.
/// </summary>
public sealed class LlmConcurrencyOptions : Dictionary<string, ProviderConcurrencyOptions>
{
    public const string SectionName = "LlmConcurrency";

    public LlmConcurrencyOptions()
        : base(StringComparer.OrdinalIgnoreCase)
    {
        // The default entry is seeded before binding, so configuration can override it but an
        // empty section still resolves.
        this["default"] = new ProviderConcurrencyOptions();
    }

    public ProviderConcurrencyOptions Resolve(string? providerId)
    {
        if (!string.IsNullOrWhiteSpace(providerId) &&
            TryGetValue(providerId.Trim(), out var provider))
        {
            return provider;
        }

        // If configuration removed "default", fresh defaults are used: 4 concurrent, 2 retries,
        // 250 ms, 300 s, 30 s.
        return TryGetValue("default", out var fallback)
            ? fallback
            : new ProviderConcurrencyOptions();
    }
}

public sealed class ProviderConcurrencyOptions
{
    public int MaxConcurrentRequests { get; set; } = 4;

    public int RateLimitRetries { get; set; } = 2;

    public int RateLimitBackoffMilliseconds { get; set; } = 250;

    // Generation budget: time for the model to produce its answer once it owns capacity.
    public int RequestTimeoutSeconds { get; set; } = 300;

    /// <summary>Queue-wait budget: time to acquire a per-provider permit when it is saturated. Deliberately shorter: waiting behind N in-flight generations should fail fast rather than hold the run queue hostage.</summary>
    public int QueueTimeoutSeconds { get; set; } = 30;
}
