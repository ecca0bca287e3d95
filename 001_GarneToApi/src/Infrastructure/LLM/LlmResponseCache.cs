/*
 * A no-op response cache used by the factory when none is registered, plus options bound from
 * LlmResponseCache.
 */
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

public sealed class NullLlmResponseCache : ILlmResponseCache
{
    public static readonly NullLlmResponseCache Instance = new();

    private NullLlmResponseCache()
    {
    }

    public bool TryGet(string providerId, LlmExecutionRequest request, out LlmProviderResponse response)
    {
        // Always a miss; Empty keeps the out value non-null.
        response = LlmProviderResponse.Empty;
        return false;
    }

    /// <summary>
    /// Discards the response, so TryGet never hits.
    /// </summary>
    public void Store(string providerId, LlmExecutionRequest request, LlmProviderResponse response)
    {
    }
}

public sealed class LlmResponseCacheOptions
{
    public const string SectionName = "LlmResponseCache";

    public bool Enabled { get; set; } = true;
    public int MaxEntries { get; set; } = 128;
    public bool CacheRetries { get; set; } = false;
}
