/*
 * Checks a provider credential by sending one real generation request of one token and turning the
 * outcome into a ProviderConnectionTestResult that carries a status, a short code and a message
 * for the user. If a BaseUrl is given, the request goes through the injected OpenAI-compatible
 * provider, which also tries an optional model listing. Otherwise the provider comes from the
 * factory. Only the generation probe decides the result, and exceptions are sorted into network,
 * invalid_key, quota, model_unavailable or endpoint codes, with MapException reading the exception
 * message when no typed catch applies.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts;
using GarneTo.Api.Controllers.Worker;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Validates an API key by making one real provider request. A listing endpoint can succeed on some
/// providers while still denying generation, so this intentionally uses the normal execution path.
/// </summary>
public sealed class ProviderConnectionTestService : IProviderConnectionTestService
{
    /// <summary>
    /// Matches text such as "status 401" or "Status   429" and captures the three digits. "status:
    /// 401" does not match because of the colon, so such messages fall through to the keyword
    /// checks.
    /// </summary>
    private static readonly Regex StatusCode = new("\\bstatus\\s+(?<status>\\d{3})\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private ILLMProviderFactory _providerFactory;
    private ILogger<ProviderConnectionTestService> _logger;
    /// <summary>
    /// Optional. When it is null, every test that supplies a BaseUrl fails with the "endpoint" code
    /// before any network call.
    /// </summary>
    private OpenAiCompatibleProvider? _compatibleProvider;

    public ProviderConnectionTestService(
        ILLMProviderFactory providerFactory,
        ILogger<ProviderConnectionTestService> logger,
        OpenAiCompatibleProvider? compatibleProvider = null)
    {
        _providerFactory = providerFactory;
        _logger = logger;
        _compatibleProvider = compatibleProvider;
    }

    public async Task<ProviderConnectionTestResult> TestAsync(
        ProviderConnectionTestRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null or blank ProviderId becomes empty and is rejected by the guard that follows, just
        // like a missing key.
        var providerId = request.ProviderId?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(providerId) || string.IsNullOrWhiteSpace(request.ApiKey))
        {
            return Failure(providerId, request.Model, "invalid_key", "Save an API key before testing this provider.");
        }

        try
        {
            // A failed *listing* is never evidence that the key is wrong. Only a failed *generation*
            // decides the result.
            IReadOnlyList<string> names = Array.Empty<string>();
            ILLMProvider provider;
            LlmProviderResponse probe;

            if (!string.IsNullOrWhiteSpace(request.BaseUrl))
            {
                // This runs before any provider is built, so a rejected URL never receives the
                // key.
                if (!ModelSettingsValidator.IsSafeBaseUrl(request.BaseUrl))
                {
                    return Failure(providerId, request.Model, "endpoint", "The provider URL must use HTTPS, except for a localhost HTTP endpoint.");
                }

                if (_compatibleProvider is null)
                {
                    return Failure(providerId, request.Model, "endpoint", "OpenAI-compatible provider testing is unavailable.");
                }

                // Header names are rebuilt with a case-insensitive comparer. A blank model becomes
                // an empty DefaultModel rather than null.
                var compatible = _compatibleProvider.ForConnection(new OpenAiCompatibleProviderConfig
                {
                    ProviderId = providerId,
                    BaseUrl = request.BaseUrl!,
                    ApiKey = request.ApiKey,
                    DefaultModel = request.Model?.Trim() ?? string.Empty,
                    CustomHeaders = new(request.CustomHeaders, StringComparer.OrdinalIgnoreCase)
                });
                provider = compatible;

                // Only this listing is caught and logged at Debug. On failure, names stays empty
                // and the test continues to the probe.
                try { names = await compatible.ListModelsAsync(cancellationToken); }
                catch (Exception discovery) { _logger.LogDebug(discovery, "Optional models listing failed for {ProviderId}.", providerId); }
            }
            else
            {
                // On the factory path no listing is attempted, so a successful result carries an
                // empty model list. The model is passed here untrimmed, while the probe below
                // trims it.
                provider = _providerFactory.Create(new LlmProviderSelection(
                    providerId,
                    LlmExecutionProfile.Fast,
                    request.Model,
                    false,
                    request.ApiKey));
            }

            // The 20-second limit covers only the probe. The listing above runs on the caller's
            // token alone.
            using var probeCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            probeCancellation.CancelAfter(TimeSpan.FromSeconds(20));

            // The contract is exactly one token, so a connection probe does not consume unrelated quota.
            probe = await provider.ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                PromptType = PromptType.ExecutionPrompt,
                TemplateId = "provider-connection-test",
                Messages = [new PromptMessage { Role = "user", Content = "Reply OK." }],
                // The selected model is tested exactly.
                Model = string.IsNullOrWhiteSpace(request.Model) ? null : request.Model.Trim(),
                Profile = LlmExecutionProfile.Fast,
                ResponseFormat = LlmResponseFormat.PlainText,
                MaxCompletionTokens = 1,
                Temperature = 0.0
            }, probeCancellation.Token);
            // A response without Success but also without an exception is always reported as
            // model_unavailable, regardless of its cause.
            if (!probe.Success)
            {
                return Failure(providerId, request.Model, "model_unavailable", "The provider responded, but the selected model did not complete the test.");
            }

            _logger.LogInformation("Provider connection test succeeded. providerId={ProviderId} model={Model}", providerId, request.Model ?? "<default>");
            return new ProviderConnectionTestResult("connected", "ok", "Connection successful. The provider accepted the key and model.", providerId, request.Model, names);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A provider/network stall has no upstream status. Keep this client-safe and specific enough
            // for users to distinguish an unavailable endpoint from an invalid key.
            return Failure(providerId, request.Model, "network", "The provider connection timed out. Check your network, region, and endpoint.");
        }
        catch (HttpRequestException)
        {
            // Returned without logging. Unlike the general catch below, it does not look at the
            // message.
            return Failure(providerId, request.Model, "network", "The provider could not be reached. Check your network, region, and endpoint.");
        }
        catch (Exception exception)
        {
            // Only the exception's type name is logged, not its message, together with the derived
            // code.
            var classified = MapException(exception);
            _logger.LogWarning(
                "Provider connection test failed. providerId={ProviderId} code={Code} exceptionType={ExceptionType}",
                providerId,
                classified.Code,
                exception.GetType().Name);
            return Failure(providerId, request.Model, classified.Code, classified.Message);
        }
    }

    /// <summary>
    /// The checks run in a fixed order, and the first match wins. "status 404: unauthorized" gives
    /// invalid_key, and "status 500 quota exceeded" gives quota. Without a status match the
    /// captured value is empty, so only the keywords apply. Anything unmatched ends as the generic
    /// "network" code.
    /// </summary>
    internal static (string Code, string Message) MapException(Exception exception)
    {
        var message = exception.Message;
        var statusCode = StatusCode.Match(message).Groups["status"].Value;
        if (statusCode is "401" or "403" || ContainsAny(message, "invalid api key", "api key not valid", "invalid key", "unauthorized", "authentication"))
            return ("invalid_key", "The API key was rejected. Check the key, provider, and permitted region.");
        if (statusCode is "429" || ContainsAny(message, "quota", "billing", "insufficient_quota", "rate limit"))
            return ("quota", "The provider reported a quota, rate-limit, or billing problem. Check the provider account.");
        if (statusCode is "404" || ContainsAny(message, "model not found", "unknown model", "unsupported model", "does not exist"))
            return ("model_unavailable", "The selected model is unavailable for this account or endpoint.");
        if (statusCode is "400" || ContainsAny(message, "base url", "endpoint", "unknown llm provider"))
            return ("endpoint", "The provider endpoint or request configuration is invalid. Check the provider URL and region.");
        return ("network", "The provider test failed. Check the endpoint, network, model access, and provider status.");
    }

    /// <summary>
    /// Failures always carry a null model list, while success carries the listed names, possibly
    /// empty.
    /// </summary>
    private static ProviderConnectionTestResult Failure(string providerId, string? model, string code, string message) =>
        new("failed", code, message, providerId, model, null);

    /// <summary>
    /// This is a case-insensitive substring test, so "Unauthorized" and "UNAUTHORIZED" both match.
    /// </summary>
    private static bool ContainsAny(string value, params string[] terms) => terms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));
}
