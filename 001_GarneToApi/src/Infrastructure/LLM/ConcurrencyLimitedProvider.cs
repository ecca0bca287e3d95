/*
 * Wraps another ILLMProvider so that calls for one provider id share a semaphore gate from
 * LlmConcurrencyRegistry, and holds a permit for the whole call. Limits are resolved from
 * LlmConcurrencyOptions at the start of each call. AcquireAsync takes the permit and raises the
 * gate's active count. Release undoes both and must run once per successful acquire, which the
 * finally blocks ensure. Buffered calls loop over attempts, each with a fresh deadline, while
 * streaming calls get one deadline for the whole enumeration and are never retried.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Options;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Caps concurrent calls per provider id with the registry's gate. A call waits at most the
/// queue timeout for a permit and runs at most the request timeout once it holds one; either
/// deadline ends in <see cref="LlmConcurrencyException"/>. A rate-limited buffered call is retried
/// with doubling backoff up to the configured count.
/// </summary>
public sealed class ConcurrencyLimitedProvider(
    string providerId,
    ILLMProvider inner,
    LlmConcurrencyRegistry registry,
    IOptions<LlmConcurrencyOptions> options,
    ILogger<ConcurrencyLimitedProvider> logger) : ILLMProvider
{
    public async Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
    {
        var limits = options.Value.Resolve(providerId);
        // Acquired before the try, so a queue timeout or caller cancellation here leaves nothing
        // to release.
        var gate = await AcquireAsync(limits, cancellationToken).ConfigureAwait(false);
        try
        {
            // Runs until the inner call returns or an exception gets past both filters. The permit
            // stays held across retries and their backoff, so a retrying call keeps its slot; with
            // RateLimitRetries = 2, at most three calls are made.
            for (var attempt = 0; ; attempt++)
            {
                // Each attempt gets its own linked deadline, so RequestTimeoutSeconds bounds one
                // attempt, not the sum of attempts and delays.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                deadline.CancelAfter(TimeSpan.FromSeconds(limits.RequestTimeoutSeconds));
                try
                {
                    return await inner.ExecuteAsync(request, deadline.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // Reached only when cancellation arrives while the caller's token is still
                    // live, that is from the deadline or any other cancellation inside the inner
                    // call; a caller cancel passes through unchanged. This clause is tested first,
                    // so a timed-out attempt is never retried.
                    throw new LlmConcurrencyException(
                        LlmConcurrencyFailure.RequestTimeout,
                        providerId,
                        TimeSpan.FromSeconds(limits.RequestTimeoutSeconds),
                        exception);
                }
                catch (Exception exception) when (attempt < limits.RateLimitRetries
                    && exception.Data["FailureType"] as string == ProviderFailureClassification.RateLimited)
                {
                    // Backoff doubles per attempt: with RateLimitBackoffMilliseconds = 500,
                    // retries wait 500, 1000, then 2000 ms. Once attempt reaches RateLimitRetries
                    // the filter fails and the rate-limit exception propagates.
                    var delay = TimeSpan.FromMilliseconds(limits.RateLimitBackoffMilliseconds * Math.Pow(2, attempt));
                    logger.LogWarning(
                        "Provider {ProviderId} rate-limited the call; retry {Attempt} of {Retries} in {DelayMs} ms.",
                        providerId,
                        attempt + 1,
                        limits.RateLimitRetries,
                        delay.TotalMilliseconds);
                    // Waits on the caller's token only; a cancel during backoff throws out, and
                    // the finally still frees the permit.
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            Release(gate);
        }
    }

    public async IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(
        LlmExecutionRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var limits = options.Value.Resolve(providerId);
        var gate = await AcquireAsync(limits, cancellationToken).ConfigureAwait(false);
        try
        {
            // One deadline covers the whole stream, including time the consumer spends between
            // chunks, because the timer starts before the first MoveNextAsync.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(TimeSpan.FromSeconds(limits.RequestTimeoutSeconds));
            // Disposing this enumerator also ends the inner stream when the consumer stops early.
            // The outer finally then releases the permit, so the permit is held until the consumer
            // finishes or disposes this enumerator.
            await using var chunks = inner.ExecuteStreamAsync(request, deadline.Token).GetAsyncEnumerator(deadline.Token);
            while (true)
            {
                bool more;
                try
                {
                    // MoveNextAsync is wrapped on its own because C# forbids yield return inside a
                    // try that has a catch clause; only this step maps deadline cancellation to
                    // RequestTimeout.
                    more = await chunks.MoveNextAsync().ConfigureAwait(false);
                }
                catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new LlmConcurrencyException(
                        LlmConcurrencyFailure.RequestTimeout,
                        providerId,
                        TimeSpan.FromSeconds(limits.RequestTimeoutSeconds),
                        exception);
                }

                if (!more)
                {
                    yield break;
                }

                yield return chunks.Current;
            }
        }
        finally
        {
            Release(gate);
        }
    }

    private async Task<LlmConcurrencyRegistry.ProviderGate> AcquireAsync(ProviderConcurrencyOptions limits, CancellationToken cancellationToken)
    {
        // The registry supplies the gate from the provider id and the configured limit; the limit
        // logged below is the gate's own MaxConcurrentRequests.
        var gate = registry.GetOrCreate(providerId, limits.MaxConcurrentRequests);
        var queueTimeout = TimeSpan.FromSeconds(limits.QueueTimeoutSeconds);
        // WaitAsync returns false when the queue timeout elapses and throws if the caller cancels
        // first, so only the timeout case becomes QueueTimeout.
        if (!await gate.Semaphore.WaitAsync(queueTimeout, cancellationToken).ConfigureAwait(false))
        {
            logger.LogWarning(
                "Provider {ProviderId} is at its limit of {Limit} concurrent calls; gave up after {Seconds} s in the queue.",
                providerId,
                gate.MaxConcurrentRequests,
                limits.QueueTimeoutSeconds);
            throw new LlmConcurrencyException(LlmConcurrencyFailure.QueueTimeout, providerId, queueTimeout);
        }

        // The active count is raised only after the permit is held, and Release lowers it before
        // the permit goes back.
        gate.IncrementActive();
        return gate;
    }

    private static void Release(LlmConcurrencyRegistry.ProviderGate gate)
    {
        gate.DecrementActive();
        gate.Semaphore.Release();
    }
}
