/*
 * Wraps another provider and emits a started event and then a succeeded or failed event for each
 * call, while passing results through unchanged. Begin builds the call context from the ambient
 * run and request ids and records the profile, the task type and a hash of the prompt. End records
 * the elapsed time since Begin's timestamp, token counts, the finish reason and a hash of the
 * response. Prompt and response text reach the events only through redaction.Hash.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Observability;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

public sealed class ObservabilityLlmProvider(
    string provider,
    ILLMProvider inner,
    IObservabilityEventWriter events,
    IObservabilityContextAccessor context,
    ILogRedactionService redaction) : ILLMProvider
{
    public async Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
    {
        var call = Begin(request);
        var started = Stopwatch.GetTimestamp();
        try
        {
            var response = await inner.ExecuteAsync(request, cancellationToken);
            // A response with Success false is reported as failed, with its FailureType as the
            // error code, even though no exception was thrown.
            End(call, request, response.Success, started, response.PromptTokens, response.CompletionTokens, response.FinishReason, response.TextContent, response.FailureType);
            return response;
        }
        catch (OperationCanceledException) { End(call, request, false, started, error: cancellationToken.IsCancellationRequested ? "cancelled" : "provider_timeout"); throw; }
        catch { End(call, request, false, started, error: "provider_failed"); throw; }
    }

    public async IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(LlmExecutionRequest request, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var call = Begin(request);
        var started = Stopwatch.GetTimestamp();
        LlmStreamChunk? last = null;
        try
        {
            // The success event is written only after the inner stream has been fully enumerated.
            // Token counts and the finish reason are taken from the last chunk.
            await foreach (var chunk in inner.ExecuteStreamAsync(request, cancellationToken))
            {
                last = chunk;
                yield return chunk;
            }

            End(call, request, true, started, last?.PromptTokens, last?.CompletionTokens, last?.FinishReason);
        }
        finally
        {
            // Because this runs in finally, a failure event is written only when no chunk was
            // received.
            if (last is null)
            {
                End(call, request, false, started, error: cancellationToken.IsCancellationRequested ? "cancelled" : "provider_failed");
            }
        }
    }

    private LlmCallContext Begin(LlmExecutionRequest request)
    {
        var current = context.Current;
        // RunId and RequestId are null when there is no ambient observability context.
        var callContext = LlmCallContext.Create(provider, request.Model, current?.RunId, current?.RequestId);
        events.TryWrite(new ObservabilityEvent
        {
            Name = "llm.call.started",
            Category = "llm",
            LlmCallId = callContext.CallId,
            RunId = callContext.RunId,
            RequestId = callContext.RequestId,
            Provider = provider,
            Model = request.Model,
            Metadata = new Dictionary<string, string>
            {
                ["profile"] = request.Profile.ToString(),
                ["taskType"] = request.TaskType.ToString(),
                ["promptHash"] = redaction.Hash(string.Join("\n", request.Messages.Select(x => x.Content)))
            }
        });
        return callContext;
    }

    /// <summary>
    /// Streaming calls pass no response text, so Hash receives null for them.
    /// </summary>
    private void End(LlmCallContext call, LlmExecutionRequest request, bool success, long started, int? input = null, int? output = null, string? finish = null, string? response = null, string? error = null)
    {
        events.TryWrite(new ObservabilityEvent
        {
            Name = success ? "llm.call.succeeded" : "llm.call.failed",
            Category = "llm",
            Severity = success ? ObservabilitySeverity.Information : ObservabilitySeverity.Error,
            LlmCallId = call.CallId,
            RunId = call.RunId,
            RequestId = call.RequestId,
            Provider = provider,
            Model = request.Model,
            Success = success,
            DurationMs = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
            InputTokens = input,
            OutputTokens = output,
            ErrorCode = error,
            Metadata = new Dictionary<string, string>
            {
                ["finishReason"] = finish ?? string.Empty,
                ["responseHash"] = redaction.Hash(response)
            }
        });
    }
}
