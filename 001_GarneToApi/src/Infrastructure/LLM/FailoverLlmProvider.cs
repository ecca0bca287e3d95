/*
 * Wraps a primary ILLMProvider and, for non-streaming calls only, retries the same request on an
 * ordered list of fallback providers when the primary throws or returns an unsuccessful response,
 * as allowed by two option switches. ExecuteAsync runs the primary first, ShouldFailOver judges
 * each response, and ExecuteFallbackAsync walks the fallbacks in list order, returning the first
 * acceptable answer with its ResponseMode tagged. When every fallback fails, the last unsuccessful
 * response wins over any exception, and an InvalidOperationException is thrown only if no response
 * exists at all. Credit-exhaustion exceptions and requested cancellation pass through without any
 * failover attempt.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Provider-level failover wrapper for non-streaming LLM execution.
///
/// Existing callers keep depending on ILLMProvider. Streaming intentionally stays on the
/// primary provider so already-sent tokens are never duplicated by a silent mid-stream
/// provider switch.
/// </summary>
public sealed class FailoverLlmProvider : ILLMProvider
{
    /// <summary>
    /// Used only in log messages and in the exhaustion exception text.
    /// </summary>
    private readonly string _primaryProviderId;
    private readonly ILLMProvider _primaryProvider;
    /// <summary>
    /// Tried strictly in list order; an empty list turns failover off entirely.
    /// </summary>
    private readonly IReadOnlyList<ProviderCandidate> _fallbackProviders;
    private readonly LlmProviderFailoverOptions _options;
    private readonly ILogger<FailoverLlmProvider> _logger;

    public FailoverLlmProvider(
        string primaryProviderId,
        ILLMProvider primaryProvider,
        IReadOnlyList<ProviderCandidate> fallbackProviders,
        IOptions<LlmProviderFailoverOptions>? options = null,
        ILogger<FailoverLlmProvider>? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(primaryProviderId);
        ArgumentNullException.ThrowIfNull(primaryProvider);
        ArgumentNullException.ThrowIfNull(fallbackProviders);

        _primaryProviderId = primaryProviderId;
        _primaryProvider = primaryProvider;
        _fallbackProviders = fallbackProviders;
        _options = options?.Value ?? new LlmProviderFailoverOptions();
        _logger = logger ?? NullLogger<FailoverLlmProvider>.Instance;
    }

    public async Task<LlmProviderResponse> ExecuteAsync(
        LlmExecutionRequest request,
        CancellationToken cancellationToken = default)
    {
        // Fast path: the primary's exceptions and unsuccessful responses reach the caller
        // untouched.
        if (!_options.Enabled || _fallbackProviders.Count == 0)
        {
            return await _primaryProvider.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            var primaryResponse = await _primaryProvider
                .ExecuteAsync(request, cancellationToken)
                .ConfigureAwait(false);

            // With FailOverOnIncompleteResponse off, an unsuccessful primary response is also
            // returned as-is.
            if (!ShouldFailOver(primaryResponse))
            {
                return primaryResponse;
            }

            _logger.LogWarning(
                "Primary LLM provider returned an incomplete response. provider={ProviderId} failureType={FailureType}. Attempting failover.",
                _primaryProviderId,
                primaryResponse.FailureType ?? "<unknown>");

            // The primary response is handed over so it can still be returned if no fallback does
            // better, which also means this path never ends in the exhaustion exception.
            return await ExecuteFallbackAsync(
                    request,
                    primaryResponse: primaryResponse,
                    primaryFailure: null,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Managed credits are the subscription wallet. Do not fail over to a
            // paid provider hidden behind the managed endpoint.
            throw;
        }
        catch (Exception exception) when (_options.FailOverOnException &&
                                          !cancellationToken.IsCancellationRequested)
        {
            // Reached only when FailOverOnException is on and the token is not cancelled;
            // otherwise the exception propagates to the caller.
            _logger.LogWarning(
                exception,
                "Primary LLM provider failed. provider={ProviderId}. Attempting failover.",
                _primaryProviderId);

            return await ExecuteFallbackAsync(
                    request,
                    primaryResponse: null,
                    primaryFailure: exception,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(
        LlmExecutionRequest request,
        CancellationToken cancellationToken = default)
    {
        // Streaming failover is deliberately not transparent. A network failure,
        // HTTP error, or rate-limit response during an active stream can leave the
        // UI holding partial output. Silently retrying another model would append a
        // second ending to the same answer. The primary stream must emit its typed
        // error chunk and stop.
        return _primaryProvider.ExecuteStreamAsync(request, cancellationToken);
    }

    /// <summary>
    /// A response with Success true is always accepted; FailOverOnException plays no part here.
    /// </summary>
    private bool ShouldFailOver(LlmProviderResponse response)
    {
        return _options.FailOverOnIncompleteResponse && !response.Success;
    }

    private async Task<LlmProviderResponse> ExecuteFallbackAsync(
        LlmExecutionRequest request,
        LlmProviderResponse? primaryResponse = null,
        Exception? primaryFailure = null,
        CancellationToken cancellationToken = default)
    {
        // Seeded with the primary's outcome so something meaningful is reported if every fallback
        // fails.
        Exception? lastFailure = primaryFailure;
        LlmProviderResponse? lastResponse = primaryResponse;

        foreach (var fallback in _fallbackProviders)
        {
            try
            {
                var fallbackResponse = await fallback.Provider
                    .ExecuteAsync(request, cancellationToken)
                    .ConfigureAwait(false);

                if (ShouldFailOver(fallbackResponse))
                {
                    // Each later unsuccessful response replaces the earlier one, e.g. primary
                    // unsuccessful, fallback A unsuccessful, fallback B throws: A's response is
                    // what the caller gets.
                    lastResponse = fallbackResponse;

                    _logger.LogWarning(
                        "Fallback LLM provider also returned an incomplete response. provider={ProviderId} failureType={FailureType}.",
                        fallback.ProviderId,
                        fallbackResponse.FailureType ?? "<unknown>");

                    continue;
                }

                // The copy marks the answer as a failover result, e.g. a mode of X becomes
                // X-failover; the mode of primary responses is never changed.
                return fallbackResponse with
                {
                    ResponseMode = fallbackResponse.ResponseMode + "-failover"
                };
            }
            catch (ManagedCreditsExhaustedException)
            {
                throw;
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                // Fallback exceptions are absorbed regardless of FailOverOnException, so one
                // failing fallback never stops the next from being tried.
                lastFailure = exception;

                _logger.LogWarning(
                    exception,
                    "Fallback LLM provider failed. provider={ProviderId}.",
                    fallback.ProviderId);
            }
        }

        // A response is preferred over an exception, so a caller whose primary returned an
        // unsuccessful response gets a response back even when every fallback threw.
        if (lastResponse is not null)
        {
            return lastResponse;
        }

        // Only reached when the primary threw and every fallback threw; the inner exception is the
        // last one seen.
        throw new InvalidOperationException(
            $"LLM provider failover exhausted for primary provider '{_primaryProviderId}'.",
            lastFailure);
    }

    /// <summary>
    /// Pairs a provider with the id used when logging its failures.
    /// </summary>
    public sealed record ProviderCandidate(
        string ProviderId,
        ILLMProvider Provider);
}
