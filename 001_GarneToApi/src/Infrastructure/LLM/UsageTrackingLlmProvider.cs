using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Usage;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Decorator that records per-call token usage into the
/// <see cref="IAgentRunUsageTracker"/> and, when a conversation is ambient,
/// the conversation's prompt footprint.
///
/// Forwards the provider's response untouched. Works for both the blocking
/// execute and the streaming executor.
/// </summary>
public sealed class UsageTrackingLlmProvider : ILLMProvider
{
    private readonly ILLMProvider _inner;
    private readonly IAgentRunUsageTracker _tracker;
    private readonly IConversationPromptFootprintRecorder? _footprints;
    private readonly IModelTokenLimitResolver? _limits;

    public UsageTrackingLlmProvider(
        ILLMProvider inner,
        IAgentRunUsageTracker tracker,
        IConversationPromptFootprintRecorder? footprints = null,
        IModelTokenLimitResolver? limits = null)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
        // A missing tracker falls back to the null tracker, so the recording calls below never
        // need a null check.
        _tracker = tracker ?? NullAgentRunUsageTracker.Instance;
        _footprints = footprints;
        _limits = limits;
    }

    private void RecordFootprint(LlmExecutionRequest request, int promptTokens)
    {
        // Both collaborators are optional, and without either one the footprint is skipped
        // entirely.
        if (_footprints is null || _limits is null) return;
        var conversationId = ConversationFootprintAmbient.Key;
        // Only provider calls attributed to a conversation are recorded.
        if (conversationId is null) return;
        _footprints.Record(conversationId, promptTokens,
            _limits.GetContextWindowTokens(request.Model));
        // Per-turn composition snapshot — main working-context calls only.
        if (promptTokens > 0 && ContextWindowComposition.IsWorkingContext(request.Messages))
        {
            _footprints.RecordWindow(
                conversationId,
                new ContextWindowReading(
                    promptTokens,
                    _limits.GetContextWindowTokens(request.Model),
                    ContextWindowComposition.Measure(request.Messages, promptTokens)));
        }
    }

    public async Task<LlmProviderResponse> ExecuteAsync(
        LlmExecutionRequest request, CancellationToken cancellationToken = default)
    {
        // Disposed at method exit, so the model phase covers only the provider call and the
        // recording.
        using var phase = RunPhaseTiming.Measure(RunPhase.Model);
        var response = await _inner.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
        _tracker.RecordModelCall(
            response.Model ?? request.Model,
            response.PromptTokens,
            response.CachedPromptTokens,
            response.CompletionTokens,
            response.TotalTokens);
        // Recorded only after the inner call returns, so a thrown provider error records neither
        // usage nor footprint.
        RecordFootprint(request, response.PromptTokens);
        return response;
    }

    public async IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(
        LlmExecutionRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Disposed when enumeration ends, so the measured phase includes the time the caller
        // spends between chunks.
        using var phase = RunPhaseTiming.Measure(RunPhase.Model);
        var promptTokens = 0;
        var completionTokens = 0;
        var totalTokens = 0;
        var cachedPromptTokens = 0;
        string? model = null;

        await using var enumerator = _inner
            .ExecuteStreamAsync(request, cancellationToken)
            .ConfigureAwait(false)
            .GetAsyncEnumerator();

        // Capture any enumeration failure so nothing is recorded for a failed
        // stream and the exception propagates to the caller untouched.
        Exception? failure = null;
        try
        {
            while (true)
            {
                bool moved;
                // The try wraps only MoveNextAsync because C# forbids yield return inside a try
                // that has a catch clause.
                try
                {
                    moved = await enumerator.MoveNextAsync();
                }
                catch (Exception ex)
                {
                    failure = ex;
                    break;
                }
                if (!moved) break;

                var chunk = enumerator.Current;
                // Providers emit cumulative counts (the final chunk carries the
                // totals), so take the running max rather than summing.
                promptTokens = Math.Max(promptTokens, chunk.PromptTokens);
                completionTokens = Math.Max(completionTokens, chunk.CompletionTokens);
                totalTokens = Math.Max(totalTokens, chunk.TotalTokens);
                cachedPromptTokens = Math.Max(cachedPromptTokens, chunk.CachedPromptTokens);
                // The first chunk that names a model wins, and the request's model is used if no
                // chunk ever names one.
                model ??= chunk.Model;
                yield return chunk;
            }
        }
        finally
        {
            // Also runs when the consumer stops enumerating early or cancels, so a partially read
            // stream still records the counts seen so far.
            if (failure is null)
            {
                _tracker.RecordModelCall(model ?? request.Model,
                    promptTokens, cachedPromptTokens, completionTokens, totalTokens);
                RecordFootprint(request, promptTokens);
            }
        }

        // Rethrown after the finally so the usage recording is skipped on failure, and the
        // original stack trace is preserved through ExceptionDispatchInfo.
        if (failure is not null)
            ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
