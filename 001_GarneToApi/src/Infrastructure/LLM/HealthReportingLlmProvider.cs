/*
 * Wraps another provider and reports each call's outcome to a shared health monitor under a fixed
 * provider name, passing requests, responses, chunks and exceptions through unchanged. Exceptions
 * other than cancellation are reported and then rethrown, and a stream counts as a success only
 * once it has been read to its end.
 */
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>Records provider call outcomes without changing the provider contract.</summary>
public sealed class HealthReportingLlmProvider : ILLMProvider
{
    private readonly string _provider;
    private readonly ILLMProvider _inner;
    private readonly ProviderHealthMonitor _health;
    public HealthReportingLlmProvider(string provider, ILLMProvider inner, ProviderHealthMonitor health)
    { _provider = provider; _inner = inner; _health = health; }
    public async Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
    {
        LlmProviderResponse response;
        try { response = await _inner.ExecuteAsync(request, cancellationToken); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        { Failed(exception); throw; }
        // A response that returns normally but has Success false still counts as a failure and
        // carries its FailureType.
        if (response.Success) _health.RecordSuccess(_provider); else _health.RecordFailure(_provider, response.FailureType);
        return response;
    }
    public async IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(LlmExecutionRequest request, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await using var stream = _inner.ExecuteStreamAsync(request, cancellationToken).GetAsyncEnumerator(cancellationToken);
        while (true)
        {
            bool hasNext;
            try { hasNext = await stream.MoveNextAsync(); }
            catch (Exception exception) when (exception is not OperationCanceledException) { Failed(exception); throw; }
            if (!hasNext) break;
            yield return stream.Current;
        }
        // This runs only when the inner stream ends without throwing, so a caller that stops
        // enumerating early records nothing.
        _health.RecordSuccess(_provider);
    }
    /// <summary>
    /// Walks the InnerException chain and records only the first exception whose Data holds a
    /// string "FailureType"; if none does, no failure is recorded.
    /// </summary>
    private void Failed(Exception exception)
    { for (Exception? current = exception; current is not null; current = current.InnerException) { if (current.Data["FailureType"] is string type) { _health.RecordFailure(_provider, type, current.Data["Provider"] as string); break; } } }
}
