/*
 * Tests the concurrency-limited provider wrapper and the SQLite response cache. ScriptedProvider
 * numbers its calls from 1 and lets each test decide, per call, whether to answer, hang or throw.
 * Limited wraps it under the name "slow", with the limits keyed by that name. The provider tests
 * cover queue timeout, request timeout and rate-limit retries; the cache tests cover replay,
 * keying by provider, trimming to MaxEntries, and skipping truncated answers and retries.
 */
using Xunit;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace GarneToApi.Tests.Infrastructure;

public sealed class ConcurrencyAndCacheTests
{
    private sealed class ScriptedProvider(Func<int, CancellationToken, Task<LlmProviderResponse>> answer) : ILLMProvider
    {
        public int Calls;

        public Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
            => answer(Interlocked.Increment(ref Calls), cancellationToken);

        public IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }

    private static readonly LlmExecutionRequest Request = new()
    {
        TaskType = TaskType.Generate,
        Messages = [new PromptMessage { Role = "user", Content = "hello" }]
    };

    private static ConcurrencyLimitedProvider Limited(ILLMProvider inner, ProviderConcurrencyOptions limits)
    {
        var options = new LlmConcurrencyOptions { ["slow"] = limits };
        return new ConcurrencyLimitedProvider("slow", inner, new LlmConcurrencyRegistry(), Options.Create(options),
            NullLogger<ConcurrencyLimitedProvider>.Instance);
    }

    [Fact]
    public async Task A_full_provider_makes_the_next_caller_time_out_in_the_queue_then_admits_it_after_release()
    {
        // Asynchronous continuations keep SetResult from running the awaiting code inline on the
        // test thread.
        var release = new TaskCompletionSource<LlmProviderResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Call 1 holds the only slot until release completes; later calls answer at once.
        var inner = new ScriptedProvider((call, _) => call == 1 ? release.Task : Task.FromResult(LlmProviderResponse.Empty));
        var provider = Limited(inner, new ProviderConcurrencyOptions { MaxConcurrentRequests = 1, QueueTimeoutSeconds = 1 });

        var first = provider.ExecuteAsync(Request);
        // The second caller waits in the queue for QueueTimeoutSeconds (1 s) and then gives up
        // with a queue-timeout failure.
        var refused = await Assert.ThrowsAsync<LlmConcurrencyException>(() => provider.ExecuteAsync(Request));
        release.SetResult(LlmProviderResponse.Empty);
        await first;
        // Once the first call finishes, its slot is free and this third request is admitted.
        await provider.ExecuteAsync(Request);

        Assert.Equal(LlmConcurrencyFailure.QueueTimeout, refused.Failure);
        Assert.Contains("busy", refused.Message);
        // Two calls, not three: the refused request never reached the inner provider.
        Assert.Equal(2, inner.Calls);
    }

    [Fact]
    public async Task A_call_running_past_the_request_timeout_is_cancelled()
    {
        // Hangs until the token is cancelled, so only the wrapper's one-second request timeout can
        // end the call.
        var inner = new ScriptedProvider(async (_, token) => { await Task.Delay(Timeout.Infinite, token); return LlmProviderResponse.Empty; });
        var provider = Limited(inner, new ProviderConcurrencyOptions { RequestTimeoutSeconds = 1 });

        var error = await Assert.ThrowsAsync<LlmConcurrencyException>(() => provider.ExecuteAsync(Request));

        Assert.Equal(LlmConcurrencyFailure.RequestTimeout, error.Failure);
    }

    [Fact]
    public async Task A_rate_limited_call_is_retried_up_to_the_configured_count()
    {
        // Every call fails with a 429 failure for provider "slow".
        var inner = new ScriptedProvider((_, _) => throw ProviderFailureClassification.Failure(429, "status 429", "slow"));
        var provider = Limited(inner, new ProviderConcurrencyOptions { RateLimitRetries = 2, RateLimitBackoffMilliseconds = 1 });

        await Assert.ThrowsAsync<InvalidOperationException>(() => provider.ExecuteAsync(Request));

        // One first attempt plus RateLimitRetries = 2 retries gives three calls before the failure
        // propagates.
        Assert.Equal(3, inner.Calls);
    }

    private static LlmProviderResponse Answer(string json, string finish = "stop")
        => LlmProviderResponse.Empty with { Payload = JsonDocument.Parse(json).RootElement.Clone(), TextContent = json, FinishReason = finish, PromptTokens = 4 };

    [Fact]
    public void Sqlite_cache_replays_a_stored_answer_and_keeps_only_the_newest_entries()
    {
        var path = Path.Combine(Path.GetTempPath(), $"llm-cache-{Guid.NewGuid():n}.db");
        // Pooling=False leaves no pooled connection holding the file, so File.Delete can remove it
        // at the end.
        var cache = new SqliteLlmResponseCache($"Data Source={path};Pooling=False", new LlmResponseCacheOptions { MaxEntries = 1 });
        var other = new LlmExecutionRequest { Messages = [new PromptMessage { Role = "user", Content = "other" }] };

        cache.Store("deepseek", Request, Answer("""{"a":1}"""));
        Assert.True(cache.TryGet("deepseek", Request, out var hit));
        Assert.False(cache.TryGet("gemini", Request, out _));
        // Gives the second entry a later store time than the first, so "newest" is unambiguous.
        Thread.Sleep(5);
        cache.Store("deepseek", other, Answer("""{"b":2}"""));

        Assert.Equal(1, hit.Payload.GetProperty("a").GetInt32());
        Assert.Equal(4, hit.PromptTokens);
        // With MaxEntries 1, storing the second answer evicted the first.
        Assert.False(cache.TryGet("deepseek", Request, out _));
        Assert.True(cache.TryGet("deepseek", other, out _));
        File.Delete(path);
    }

    [Fact]
    public void Sqlite_cache_skips_truncated_answers_and_retries()
    {
        var path = Path.Combine(Path.GetTempPath(), $"llm-cache-{Guid.NewGuid():n}.db");
        var cache = new SqliteLlmResponseCache($"Data Source={path};Pooling=False", new LlmResponseCacheOptions());
        var retry = new LlmExecutionRequest { Messages = Request.Messages, IsRetry = true };

        // A "length" finish marks a truncated answer, which must not be cached.
        cache.Store("deepseek", Request, Answer("""{"a":1}""", "length"));
        // A retry request must not be cached even when its answer finished normally.
        cache.Store("deepseek", retry, Answer("""{"a":1}"""));

        Assert.False(cache.TryGet("deepseek", Request, out _));
        Assert.False(cache.TryGet("deepseek", retry, out _));
        File.Delete(path);
    }
}
