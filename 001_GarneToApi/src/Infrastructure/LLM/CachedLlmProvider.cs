using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Response-cache decorator for one provider identity. Sits between the
/// call sites and the real adapter, serving an earlier completion on a
/// key hit and storing misses. Streaming passes through uncached (a cache
/// cannot meaningfully replay a token stream).
/// </summary>
public sealed class CachedLlmProvider : ILLMProvider
{
    /// <summary>
    /// Templates whose executions must not be served from cache. The
    /// scaffold stage loop must observe genuinely fresh completions at
    /// every cycle — a cache hit would re-serve the prior output and
    /// produce an identical repeat issue, defeating the loop.
    /// The scenario author is also uncached — two scenario syntheses can
    /// legitimately share the same prompt, and serving the earlier one
    /// would skip a genuine re-author.
    /// </summary>
    private static readonly HashSet<string> NeverCachedTemplates = new(StringComparer.OrdinalIgnoreCase)
    {
        "scaffold.stage.v1",
        "author.scenario.test.v1",
    };

    private readonly string _providerId;
    private readonly ILLMProvider _inner;
    private readonly ILlmResponseCache _cache;
    private readonly ILogger<CachedLlmProvider>? _logger;

    public CachedLlmProvider(
        string providerId,
        ILLMProvider inner,
        ILlmResponseCache? cache = null,
        ILogger<CachedLlmProvider>? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        ArgumentNullException.ThrowIfNull(inner);
        _providerId = providerId;
        _inner = inner;
        // Without a cache the null cache is used, so the decorator keeps a single code path
        // whether or not caching is configured.
        _cache = cache ?? NullLlmResponseCache.Instance;
        _logger = logger;
    }

    /// <summary>
    /// Null requests are reported as not cacheable, which sends them straight to the inner
    /// provider.
    /// </summary>
    internal static bool IsCacheable(LlmExecutionRequest request)
    {
        // A missing template id is looked up as an empty string, so untemplated requests remain
        // cacheable.
        return request is not null
            && !NeverCachedTemplates.Contains(request.TemplateId ?? string.Empty);
    }

    public async Task<LlmProviderResponse> ExecuteAsync(
        LlmExecutionRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!IsCacheable(request))
        {
            return await _inner.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
        }

        // Entries are keyed by provider id along with the request, so different providers never
        // serve each other's completions.
        if (_cache.TryGet(_providerId, request, out var cached))
        {
            _logger?.LogInformation(
                "LLM response served from cache. provider={Provider} template={Template} profile={Profile}",
                _providerId,
                string.IsNullOrWhiteSpace(request.TemplateId) ? "<none>" : request.TemplateId,
                request.Profile);
            return cached;
        }

        // Only successful completions get stored; an exception from the inner provider propagates
        // and nothing is cached.
        var response = await _inner.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
        _cache.Store(_providerId, request, response);
        return response;
    }

    /// <summary>
    /// Streaming is passed through untouched.
    /// </summary>
    public IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(
        LlmExecutionRequest request,
        CancellationToken cancellationToken = default)
        => _inner.ExecuteStreamAsync(request, cancellationToken);
}
