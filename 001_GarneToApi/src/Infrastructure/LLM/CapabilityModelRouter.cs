/*
 * Resolves a capability name to a provider and model by building a canonical route request from
 * the ambient access-tier context and handing it to CanonicalModelRouter. It returns null when
 * routing is switched off in options, when the capability is blank, or when the plan fails or
 * lacks a provider or model.
 */
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Infrastructure.LLM;

public sealed class CapabilityModelRouter : ICapabilityModelRouter
{
    private readonly CanonicalModelRouter _router;
    private readonly IOptionsMonitor<CanonicalRoutingOptions> _options;

    public CapabilityModelRouter(
        CanonicalModelRouter router,
        IOptionsMonitor<CanonicalRoutingOptions> options)
    {
        _router = router;
        _options = options;
    }

    public RoutedModel? Resolve(string capability, int estimatedPromptTokens = 0, bool requiresVision = false)
    {
        // CurrentValue is read on every call, so changes to the options apply to the next lookup.
        if (!_options.CurrentValue.Enabled || string.IsNullOrWhiteSpace(capability))
        {
            return null;
        }

        // With no ambient context, routing uses Standard tier, Auto mode, and no fixed model or
        // BYOK provider.
        var active = AccessTierAmbientContext.Current;
        var tier = active?.Tier ?? AccessTier.Standard;
        // Complexity comes only from the token estimate and the vision flag, because capability
        // and character count are passed empty.
        var complexity = TaskComplexityClassifier.Classify(
            new TaskComplexitySignals(Capability: null, PromptCharacters: 0, EstimatedPromptTokens: estimatedPromptTokens, RequiresVision: requiresVision));
        var plan = _router.Route(new CanonicalRouteRequest(
            capability,
            complexity,
            tier,
            requiresVision ? [ModelCapability.Vision] : [],
            requiresVision,
            EstimatedInputTokens: estimatedPromptTokens,
            RoutingCouncilId: capability,
            Mode: active?.Mode ?? RoutingMode.Auto,
            FixedModelId: active?.FixedModelId,
            ByokProvider: active?.ByokProvider));
        return plan is { Succeeded: true, Provider: { } provider, ModelId: { } modelId }
            ? new RoutedModel(provider, modelId)
            : null;
    }
}
