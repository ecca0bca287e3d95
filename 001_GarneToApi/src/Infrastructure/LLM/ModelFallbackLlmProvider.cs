using Microsoft.Extensions.Logging.Abstractions;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Wraps a primary <see cref="ILLMProvider"/> and, when a call fails or the model
/// returns an unsuccessful response, retries the same request against the next model
/// in a resolved queue until one succeeds or the queue is exhausted. Streaming is
/// intentionally not failed over; it is delegated to the primary provider.
/// </summary>
public sealed class ModelFallbackLlmProvider : ILLMProvider
{
    private readonly ILLMProvider _primary;
    private readonly Func<IReadOnlyList<string>> _chain;
    private readonly Func<string, ILLMProvider> _providerForModel;
    private readonly ILogger _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="ModelFallbackLlmProvider"/> class.
    /// </summary>
    /// <param name="primary">Provider that makes the first attempt and serves streaming.</param>
    /// <param name="chain">Resolves, per attempt, the ordered queue: the requested model first, then configured fallbacks.</param>
    /// <param name="providerForModel">Resolves the provider that should handle a given model name.</param>
    /// <param name="logger">Logger. Defaults to a null logger when omitted.</param>
    public ModelFallbackLlmProvider(
        ILLMProvider primary,
        Func<IReadOnlyList<string>> chain,
        Func<string, ILLMProvider> providerForModel,
        ILogger<ModelFallbackLlmProvider>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(providerForModel);

        _primary = primary;
        _chain = chain;
        _providerForModel = providerForModel;
        _logger = logger ?? NullLogger<ModelFallbackLlmProvider>.Instance;
    }

    public async Task<LlmProviderResponse> ExecuteAsync(
        LlmExecutionRequest request,
        CancellationToken cancellationToken = default)
    {
        LlmProviderResponse? lastResponse = null;
        Exception? lastFailure = null;

        // The primary is called with the request unchanged, so a null model means whatever default
        // the primary applies.
        try
        {
            var response = await _primary.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.Success)
            {
                return response;
            }

            lastResponse = response;
            _logger.LogWarning(
                "Model returned an unsuccessful response. model={Model} failureType={FailureType}. Trying the next model in the queue.",
                request.Model ?? "<default>",
                response.FailureType ?? "<unknown>");
        }
        // Out of credits is non-retryable: never fail over in that case.
        catch (Infrastructure.LLM.Cloud.ManagedCreditsExhaustedException)
        {
            throw;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            lastFailure = exception;
            _logger.LogWarning(
                exception,
                "Model call failed. model={Model}. Trying the next model in the queue.",
                request.Model ?? "<default>");
        }

        foreach (var candidate in RemainingModels(request))
        {
            var provider = _providerForModel(candidate);
            // Models with no provider are skipped silently and do not count as a failure.
            if (provider is null)
            {
                continue;
            }

            try
            {
                // Each fallback gets a copy of the request naming the candidate model, so the
                // provider sees which model to use.
                var response = await provider
                    .ExecuteAsync(request.WithModel(candidate), cancellationToken)
                    .ConfigureAwait(false);

                if (response.Success)
                {
                    _logger.LogInformation(
                        "Model failover succeeded. from={From} to={To}",
                        request.Model ?? "<default>",
                        candidate);
                    return response;
                }

                lastResponse = response;
                _logger.LogWarning(
                    "Fallback model also returned an unsuccessful response. model={Model} failureType={FailureType}.",
                    candidate,
                    response.FailureType ?? "<unknown>");
            }
            catch (Infrastructure.LLM.Cloud.ManagedCreditsExhaustedException)
            {
                throw;
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                lastFailure = exception;
                _logger.LogWarning(exception, "Fallback model call failed. model={Model}.", candidate);
            }
        }

        // An unsuccessful response wins over an exception, even if the exception came later; an
        // exception is thrown only when no model gave any response. With an empty queue and a
        // failed primary, that exception is rethrown.
        return lastResponse
            ?? throw lastFailure
            ?? new InvalidOperationException("No model in the configured queue could be reached.");
    }

    public IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(
        LlmExecutionRequest request,
        CancellationToken cancellationToken = default)
        => _primary.ExecuteStreamAsync(request, cancellationToken);

    /// <summary>
    /// The chain is read again on every call, so configuration changes apply to the next request.
    /// </summary>
    private IEnumerable<string> RemainingModels(LlmExecutionRequest request)
    {
        var chain = _chain()
            .Where(model => !string.IsNullOrWhiteSpace(model))
            .Select(model => model.Trim())
            .ToArray();

        var attempted = request.Model?.Trim();
        // With no requested model, the chain's first entry is taken to be the default the primary
        // already tried and is skipped.
        var skipHead = string.IsNullOrWhiteSpace(attempted);

        for (var index = 0; index < chain.Length; index++)
        {
            if (index == 0 && skipHead)
            {
                continue;
            }

            // The requested model is skipped anywhere in the chain, case-insensitively and after
            // trimming, so it is never tried twice. For example, with chain ["a","B","c"] and
            // model "b", the order tried is "a" then "c".
            if (!string.IsNullOrWhiteSpace(attempted) &&
                string.Equals(chain[index], attempted, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            yield return chain[index];
        }
    }
}
