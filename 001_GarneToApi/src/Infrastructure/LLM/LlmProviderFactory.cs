using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Usage;
using GarneTo.Api.Core.Observability;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;
using GarneTo.Api.Infrastructure.Observability;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Request-scoped factory that layers each provider from the inside out: base adapter, concurrency
/// cap, usage tracking, cache, failover, model fallback, health and observability, account gate,
/// pinned model, then user connections on top.
/// </summary>
public sealed class LlmProviderFactory : ILLMProviderFactory
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IEnterprisePolicyService _enterprisePolicyService;
    private readonly ILlmResponseCache _responseCache;
    private readonly IOptions<LlmProviderFailoverOptions> _failoverOptions;
    private readonly ILogger<FailoverLlmProvider> _failoverLogger;
    private readonly IAgentRunUsageTracker _usageTracker;
    private readonly IByokCredentialAccessor _byok;
    private readonly LlmConcurrencyRegistry _concurrencyRegistry;
    private readonly IOptions<LlmConcurrencyOptions> _concurrencyOptions;
    private readonly ILogger<ConcurrencyLimitedProvider> _concurrencyLogger;
    private readonly ModelProviderRegistry? _modelRegistry;
    private readonly IOptionsMonitor<CanonicalRoutingOptions>? _canonicalRouting;
    // The hosted gateway, when configured. Read per request through the
    // monitor so flipping the flag in config needs no restart.
    private readonly IOptionsMonitor<CloudGatewayOptions>? _cloudGateway;
    private readonly ILogger<ModelFallbackLlmProvider> _modelFallbackLogger;
    private readonly ILogger<CachedLlmProvider> _cacheLogger;

    public LlmProviderFactory(
        IServiceProvider serviceProvider,
        IEnterprisePolicyService? enterprisePolicyService = null,
        ILlmResponseCache? responseCache = null,
        IOptions<LlmProviderFailoverOptions>? failoverOptions = null,
        ILogger<FailoverLlmProvider>? failoverLogger = null,
        ILogger<CachedLlmProvider>? cacheLogger = null,
        IAgentRunUsageTracker? usageTracker = null,
        IByokCredentialAccessor? byok = null,
        LlmConcurrencyRegistry? concurrencyRegistry = null,
        IOptions<LlmConcurrencyOptions>? concurrencyOptions = null,
        ILogger<ConcurrencyLimitedProvider>? concurrencyLogger = null,
        ModelProviderRegistry? modelRegistry = null,
        IOptionsMonitor<CanonicalRoutingOptions>? canonicalRouting = null,
        IOptionsMonitor<CloudGatewayOptions>? cloudGateway = null,
        ILogger<ModelFallbackLlmProvider>? modelFallbackLogger = null)
    {
        // Every optional dependency falls back to a null or default instance, so only the service
        // provider must be supplied and the factory still builds in tests.
        _serviceProvider = serviceProvider;
        _enterprisePolicyService = enterprisePolicyService ?? NullEnterprisePolicyService.Instance;
        _responseCache = responseCache ?? NullLlmResponseCache.Instance;
        _failoverOptions = failoverOptions ?? Options.Create(new LlmProviderFailoverOptions());
        // Unlike the other loggers, this one is stored as given and may be null when no logger is
        // registered.
        _cacheLogger = cacheLogger;
        _failoverLogger = failoverLogger ?? NullLogger<FailoverLlmProvider>.Instance;
        _usageTracker = usageTracker ?? NullAgentRunUsageTracker.Instance;
        _byok = byok ?? new ByokCredentialAccessor();
        _concurrencyRegistry = concurrencyRegistry ?? new LlmConcurrencyRegistry();
        _concurrencyOptions = concurrencyOptions ?? Options.Create(new LlmConcurrencyOptions());
        _concurrencyLogger = concurrencyLogger ?? NullLogger<ConcurrencyLimitedProvider>.Instance;
        _modelRegistry = modelRegistry;
        _canonicalRouting = canonicalRouting;
        _cloudGateway = cloudGateway;
        _modelFallbackLogger = modelFallbackLogger ?? NullLogger<ModelFallbackLlmProvider>.Instance;
    }

    /// <summary>
    /// The decision is read per call, so it follows the gateway options as they change at runtime.
    /// </summary>
    private bool UseCloudGateway(string normalizedProviderId, bool useLocal)
    {
        var enabled = _cloudGateway?.CurrentValue.Enabled ?? false;
        var forced = _cloudGateway?.CurrentValue.ForceManaged ?? false;

        // The managed model serves any remote selection the user has not
        // brought their own credential for; Force wins over everything.
        var result = enabled && (forced ||
            (!useLocal && string.IsNullOrWhiteSpace(_byok.Get(normalizedProviderId))));

        // Diagnostic decision point. Enable Debug logging to see which path
        // and which inputs drove the decision.
        _concurrencyLogger.LogDebug(
            "Provider path decision. providerId={ProviderId} useLocal={UseLocal} cloudEnabled={Enabled} forceManaged={ForceManaged} => useCloudGateway={UseCloud}",
            normalizedProviderId,
            useLocal,
            enabled,
            forced,
            result);

        return result;
    }

    // Sequential model list from AI settings (default + chain), used for
    // in-request fallback across models.
    private IReadOnlyList<string> ConfiguredModelQueue()
    {
        // Blank entries are dropped; an unset chain yields an empty list rather than null.
        return _canonicalRouting?.CurrentValue.DefaultChain
            ?.Where(model => !string.IsNullOrWhiteSpace(model))
            .ToArray() ?? Array.Empty<string>();
    }

    // Resolve a bare fallback model for the user's connections only. No
    // default-provider guess: a Grok request must not be wired to DeepSeek.
    private ILLMProvider? ResolveProviderForFallbackModel(string model)
    {
        // Only a model the registry knows can fall back; an unknown model returns null instead of
        // being sent to some default provider.
        var owner = ResolveOwningProvider(model);
        if (string.IsNullOrWhiteSpace(owner))
        {
            return null;
        }

        // A fallback that cannot be built, for example because policy blocks its provider, is
        // logged and skipped so the primary failure is not replaced by a setup error.
        try
        {
            return ResolveProviderCore(owner, false);
        }
        catch (Exception exception)
        {
            _modelFallbackLogger.LogWarning(
                exception,
                "Fallback model {Model} could not be resolved to a usable provider. provider={Provider}",
                model,
                owner);
            return null;
        }
    }

    /// <summary>
    /// Creates a provider for the caller's AI-settings selection.
    /// The factory itself is request-scoped, so any credential stored on the
    /// request-scoped accessor is visible only to this one run.
    /// </summary>
    public ILLMProvider Create(bool useLocal)
    {
        // Local requests bypass the ambient key and the settings default entirely.
        if (useLocal)
        {
            return ResolveProvider("local", useLocal: true);
        }

        // No key in this body, but an earlier turn in the same run resolved
        // one: reuse it instead of falling through to the default
        // provider's server config.
        var ambientProvider = _byok.CurrentProviderId;
        // The provider counts only if a key is still stored for it; a selected id with no key
        // falls through to the settings default.
        if (!string.IsNullOrWhiteSpace(ambientProvider) && _byok.Get(ambientProvider) is not null)
        {
            return ResolveProvider(ambientProvider, useLocal: false);
        }

        // Nothing supplied a key for this run: pick the owning provider from
        // the settings default model, not a bare "deepseek" id that ignores
        // preferredModel (Gemini/OpenAI/Grok would get the DeepSeek adapter).
        var defaultModel = _canonicalRouting?.CurrentValue.DefaultChain?.FirstOrDefault();
        // With no registry, no chain or an unknown default model, the request falls back to
        // "deepseek".
        var owning = ResolveOwningProvider(defaultModel) ?? "deepseek";
        return ResolveProvider(owning, useLocal: false);
    }

    /// <summary>
    /// Creates a provider for the settings selection on this one request.
    /// A key the client supplied is stored on the request-scoped accessor,
    /// so it ends with the request and can never reach another one.
    /// </summary>
    public ILLMProvider Create(LlmProviderSelection selection)
    {
        // A blank provider id defaults to "local" or "deepseek" depending on UseLocal.
        ArgumentNullException.ThrowIfNull(selection);

        // Start from the requested provider id, but let the model pick its
        // owning connection when model-based selection is on — otherwise a
        // default "deepseek" provider id would feed Gemini/OpenAI/Grok models
        // into the DeepSeek adapter and hit the wrong endpoint.
        var providerId = string.IsNullOrWhiteSpace(selection.ProviderId)
            ? (selection.UseLocal ? "local" : "deepseek")
            : selection.ProviderId.Trim();

        // Model-based ownership overrides the requested id only when it resolves; otherwise the
        // trimmed requested id stands.
        var resolved = ResolveProviderForModel(selection);
        if (resolved is not null)
        {
            providerId = resolved;
        }

        // Select runs before Set so the run's current provider is this one even when no key came
        // with the request, and later turns in the run can reuse it.
        _byok.Select(providerId);
        if (!string.IsNullOrWhiteSpace(selection.ApiKey))
        {
            _byok.Set(providerId, selection.ApiKey);
        }

        // A provider id of "local" forces the local path even when UseLocal was false.
        var useLocal = selection.UseLocal
            || string.Equals(providerId, "local", StringComparison.OrdinalIgnoreCase);

        return ResolveProvider(providerId, useLocal);
    }

    private string? ResolveProviderForModel(LlmProviderSelection selection)
    {
        if (_canonicalRouting?.CurrentValue.Enabled != true || _modelRegistry is null)
        {
            return null;
        }
        // A local request or one carrying its own key keeps the provider the caller chose; a
        // supplied key must not be redirected to another provider.
        if (selection.UseLocal || !string.IsNullOrWhiteSpace(selection.ApiKey))
        {
            return null;
        }
        var model = selection.PreferredModel?.Trim();
        if (string.IsNullOrWhiteSpace(model))
        {
            return null;
        }
        return ResolveOwningProvider(model);
    }

    private string? ResolveOwningProvider(string? model)
    {
        if (_modelRegistry is null || string.IsNullOrWhiteSpace(model))
        {
            return null;
        }
        // The first profile whose model id matches without regard to case wins; a profile with a
        // blank provider counts as no owner.
        var match = _modelRegistry.GetProfiles()
            .FirstOrDefault(profile => string.Equals(profile.ModelId, model.Trim(), StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(match?.Provider))
        {
            return match!.Provider.Trim();
        }

        return null;
    }

    private ILLMProvider ResolveProvider(string providerId, bool useLocal)
    {
        var routing = AccessTierAmbientContext.Current;
        // A user model is owned by exactly one connection. If the request
        // selected a different connection, the FIXED model decides -- otherwise
        // a deepseek base URL or key ends up in front of a gemini model.
        var resolvedProviderId = ProviderForPinnedModel(providerId, useLocal, routing, ResolveOwningProvider);
        // When the pinned model moves the request, the run's current provider is reselected too,
        // so a key lookup for this run follows the owner.
        if (!string.Equals(resolvedProviderId, providerId, StringComparison.OrdinalIgnoreCase))
        {
            _modelFallbackLogger.LogInformation(
                "Pinned model {Model} is owned by {Owner}, not {Requested}; following the model so the adapter matches it.",
                routing?.FixedModelId, resolvedProviderId, providerId);
            providerId = resolvedProviderId;
            _byok.Select(providerId);
        }

        // Model fallback wraps the failover chain, and observation wraps both, so each outer layer
        // sees one call per attempt of the layer below.
        var resolvedProvider = Observe(
            providerId,
            WithModelFallback(ResolveProviderCore(providerId, useLocal)));

        // Gate each user account so one account cannot exceed the configured
        // concurrency limits.
        var gateService = _serviceProvider.GetService<GarneTo.Api.Infrastructure.LLM.Cloud.WorkerAccountGate>();
        if (gateService is not null)
        {
            resolvedProvider = new GarneTo.Api.Infrastructure.LLM.Cloud.AccountGatedLlmProvider(resolvedProvider, gateService);
        }

        ILLMProvider resolved = resolvedProvider;
        // The pin is applied outside the gate and observers, after the provider was already routed
        // to the model's owner.
        if (routing is not null && routing.Mode == RoutingMode.FixedModel && !string.IsNullOrWhiteSpace(routing.FixedModelId))
        {
            resolved = new FixedModelLlmProvider(resolved, routing.FixedModelId);
        }
        // User-defined connections join at the top.
        return new UserSettingsLlmProvider(resolved, _modelRegistry, ResolveUserConnection, providerId);
    }

    /// <summary>
    /// Builds an adapter for a connection the user defined. Declared
    /// OpenAI-compatible means a driver with its own endpoint and key; anything
    /// else has settings too, but its verified wire adapter still governs the
    /// request body, so it borrows that adapter over the connection's credential.
    /// </summary>
    private ILLMProvider? ResolveUserConnection(string connectionId)
    {
        var ambient = ModelSettingsAmbientContext.Current;
        var connection = ambient?.Settings.Connections
            .FirstOrDefault(item => string.Equals(item.Id, connectionId, StringComparison.OrdinalIgnoreCase));
        if (connection is null)
        {
            return null;
        }

        // The connection's key is stored under the connection id, which is the id the adapter
        // built below reads its credential from.
        if (ambient!.Settings.ConnectionApiKeys.TryGetValue(connection.Id, out var apiKey))
        {
            _byok.Set(connection.Id, apiKey);
        }

        // The kind is compared without regard to case; only "openai-compatible" builds its own
        // driver.
        if (!connection.Kind.Equals("openai-compatible", StringComparison.OrdinalIgnoreCase))
        {
            // No driver of its own: the kind's verified adapter governs the wire
            // format and this connection supplies only the credential.
            return ResolveProviderCore(connection.Id, useLocal: false);
        }
        // An OpenAI-compatible connection with no endpoint or no key in this request yields null
        // instead of a half-configured driver.
        if (string.IsNullOrWhiteSpace(connection.BaseUrl)
            || string.IsNullOrWhiteSpace(apiKey))
        {
            return null;
        }

        // A header's value counts only if its secret made it into this request.
        var headers = connection.CustomHeaders
            .Where(header => ambient.Settings.ConnectionHeaderValues.ContainsKey(header.ValueSecretRef))
            .ToDictionary(
                header => header.Name,
                header => ambient.Settings.ConnectionHeaderValues[header.ValueSecretRef],
                StringComparer.OrdinalIgnoreCase);

        // Defaults when no custom model is given: no vision, 16,000 completion tokens; a missing
        // default model id becomes an empty string.
        return _serviceProvider.GetRequiredService<OpenAiCompatibleProvider>().ForConnection(
            new OpenAiCompatibleProviderConfig
            {
                ProviderId = connection.Id,
                BaseUrl = connection.BaseUrl!,
                ApiKey = apiKey,
                DefaultModel = ambient.Settings.Default.ModelId ?? string.Empty,
                CustomHeaders = headers,
                SupportsVision = ambient.Settings.Default.CustomModel?.SupportsImages ?? false,
                MaxCompletionTokens = ambient.Settings.Default.CustomModel?.MaxOutputTokens ?? 16_000
            });
    }

    /// <summary>
    /// With a model pinned, the connection that owns it is the only one that can
    /// serve the request: from the registry when the model is built in, from the
    /// request's own copy when the user defined it.
    /// </summary>
    internal static string ProviderForPinnedModel(
        string providerId,
        bool useLocal,
        ActiveRouting? routing,
        Func<string, string?> ownerOf)
    {
        // Local requests, non-pinned routing and a blank pinned id keep the requested provider
        // unchanged.
        if (useLocal || routing is not { Mode: RoutingMode.FixedModel, FixedModelId: not null }
            || string.IsNullOrWhiteSpace(routing.FixedModelId))
        {
            return providerId;
        }

        // An explicit key-owner provider on the routing wins over the registry lookup; if neither
        // yields an owner, the requested id is kept.
        var owner = !string.IsNullOrWhiteSpace(routing.ByokProvider)
            ? routing.ByokProvider
            : ownerOf(routing.FixedModelId);

        return string.IsNullOrWhiteSpace(owner) ? providerId : owner.Trim();
    }

    private ILLMProvider ResolveProviderCore(string providerId, bool useLocal)
    {
        // Policy is checked before any adapter is built, so a blocked provider throws without
        // touching its service.
        var effectivePolicy = _enterprisePolicyService.GetEffectivePolicy(workspacePath: null);
        EnsureProviderAllowed(providerId, effectivePolicy);

        var baseProvider = BuildCachedProvider(providerId, useLocal);

        // FixedModel pins one model for the whole request on purpose; swapping
        // the provider binding it to a different request shape would discard
        // that. Every other selection is automatic, so it always gets a plan.
        if (AccessTierAmbientContext.Current?.Mode == RoutingMode.FixedModel)
        {
            return baseProvider;
        }

        // Fallback candidates come after the policy check, and each is filtered by the same
        // policy.
        var fallbackProviders = ResolveFallbackProviders(useLocal ? "local" : providerId, effectivePolicy);
        if (fallbackProviders.Count == 0)
        {
            return baseProvider;
        }

        return new FailoverLlmProvider(
            providerId,
            baseProvider,
            fallbackProviders,
            _failoverOptions,
            _failoverLogger);
    }

    /// <summary>
    /// Fall back across models after a response that failed its contract.
    /// An explicitly chosen model never moves under the caller.
    /// </summary>
    private ILLMProvider WithModelFallback(ILLMProvider provider)
    {
        if (AccessTierAmbientContext.Current?.Mode == RoutingMode.FixedModel)
        {
            return provider;
        }

        if (_canonicalRouting?.CurrentValue.Enabled != true || _modelRegistry is null)
        {
            return provider;
        }

        var queue = ConfiguredModelQueue();
        // A chain of fewer than two models leaves nothing to fall back to, so no wrapper is added.
        if (queue.Count < 2)
        {
            return provider;
        }

        // The queue is passed as a delegate, so it is reread from settings when fallback runs
        // rather than captured here.
        return new ModelFallbackLlmProvider(
            provider,
            ConfiguredModelQueue,
            ResolveProviderForFallbackModel,
            _modelFallbackLogger);
    }

    private ILLMProvider Observe(string providerId, ILLMProvider provider)
    {
        // Outermost wrap: the monitor sees each attempt that leaves the
        // request exactly once, whatever the wrappers underneath decide about
        // retrying or falling back.
        var healthMonitor = _serviceProvider.GetService<ProviderHealthMonitor>();
        if (healthMonitor is not null)
        {
            provider = new HealthReportingLlmProvider(providerId, provider, healthMonitor);
        }

        var eventWriter = _serviceProvider.GetService<IObservabilityEventWriter>();
        if (eventWriter is null)
        {
            return provider;
        }

        return new ObservabilityLlmProvider(
            providerId,
            provider,
            eventWriter,
            _serviceProvider.GetService<IObservabilityContextAccessor>() ?? new ObservabilityContextAccessor(),
            _serviceProvider.GetService<ILogRedactionService>() ?? new LogRedactionService());
    }

    private ILLMProvider BuildCachedProvider(string providerId, bool useLocal)
    {
        // Ids are trimmed and lower-cased for the gateway decision, adapter switch and concurrency
        // key, while the cache and failover keep the id as given.
        var normalizedProviderId = useLocal
            ? "local"
            : providerId.Trim().ToLowerInvariant();
        var cloudGateway = UseCloudGateway(normalizedProviderId, useLocal);

        ILLMProvider baseProvider = cloudGateway
            ? _serviceProvider.GetRequiredService<CloudGatewayProvider>()
            : normalizedProviderId switch
            {
            "local" => _serviceProvider.GetRequiredService<LocalLLMProvider>(),
            "deepseek" => _serviceProvider.GetRequiredService<DeepSeekProvider>(),
            "gemini" => _serviceProvider.GetRequiredService<GeminiProvider>(),
            _ => ResolveOpenAiCompatible(providerId)
            };

        // Cap concurrent provider HTTP calls per provider id.
        baseProvider = new GarneTo.Api.Infrastructure.LLM.ConcurrencyLimitedProvider(
            normalizedProviderId,
            baseProvider,
            _concurrencyRegistry,
            _concurrencyOptions,
            _concurrencyLogger);

        // The cache sits outside usage tracking, so a cache hit is never counted as usage and
        // never takes a concurrency slot.
        return new CachedLlmProvider(
            providerId,
            new UsageTrackingLlmProvider(
                baseProvider,
                _usageTracker,
                _serviceProvider.GetService<IConversationPromptFootprintRecorder>(),
                _serviceProvider.GetService<IModelTokenLimitResolver>()),
            _responseCache,
            _cacheLogger);
    }

    /// <summary>
    /// Resolves a provider the caller configured in OpenAiCompatible:Providers.
    /// The id is the lookup key, so an unconfigured one is reported with the
    /// word that was actually used rather than a guess at what was meant.
    /// </summary>
    private ILLMProvider ResolveOpenAiCompatible(string providerId)
    {
        try
        {
            return _serviceProvider.GetRequiredService<OpenAiCompatibleProvider>().ForProvider(providerId);
        }
        catch (InvalidOperationException exception)
        {
            // Only InvalidOperationException is rewrapped; the original stays as the inner
            // exception.
            throw new InvalidOperationException(
                $"Unknown LLM provider '{providerId}'. Configure it under "
                + "OpenAiCompatible:Providers or use a built-in "
                + "provider id.",
                exception);
        }
    }

    private IReadOnlyList<FailoverLlmProvider.ProviderCandidate> ResolveFallbackProviders(
        string primaryProviderId,
        EnterpriseEffectivePolicy effectivePolicy)
    {
        var options = _failoverOptions.Value;
        // A local primary never fails over to a remote provider.
        if (!options.Enabled || string.Equals(primaryProviderId, "local", StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<FailoverLlmProvider.ProviderCandidate>();
        }

        // With the hosted gateway on, there is no cross-provider fallback.
        if (_cloudGateway?.CurrentValue.Enabled ?? false)
        {
            return Array.Empty<FailoverLlmProvider.ProviderCandidate>();
        }

        // Candidates are trimmed, exclude the primary, keep configured order and can include
        // duplicates; each is built now, even if never used.
        return options.RemoteFallbackProviders
            .Where(providerId => !string.IsNullOrWhiteSpace(providerId))
            .Select(providerId => providerId.Trim())
            .Where(providerId => !string.Equals(providerId, primaryProviderId, StringComparison.OrdinalIgnoreCase))
            .Where(providerId => IsProviderAllowed(providerId, effectivePolicy))
            .Select(providerId => new FailoverLlmProvider.ProviderCandidate(
                providerId,
                BuildCachedProvider(providerId, string.Equals(providerId, "local", StringComparison.OrdinalIgnoreCase))))
            .ToArray();
    }

    private static bool IsProviderAllowed(string providerId, EnterpriseEffectivePolicy effectivePolicy)
    {
        // Policy off or an empty allow-list allows every provider; otherwise matching ignores
        // case.
        return !effectivePolicy.Enabled
               || effectivePolicy.ProviderSecurity.AllowedProviders.Length == 0
               || effectivePolicy.ProviderSecurity.AllowedProviders.Contains(
                   providerId,
                   StringComparer.OrdinalIgnoreCase);
    }

    private static void EnsureProviderAllowed(string providerId, EnterpriseEffectivePolicy effectivePolicy)
    {
        if (!IsProviderAllowed(providerId, effectivePolicy))
        {
            throw new InvalidOperationException($"Provider '{providerId}' is blocked by enterprise provider policy.");
        }
    }
}
