/*
 * Chooses one model for a route request. Route first narrows the registry's profiles to those the
 * tier allows and builds a candidate chain of model ids. It then tries a fixed model if one is
 * requested, walks the chain in order, and finally takes any eligible profile. IsEligible applies
 * the same checks at all three steps: lifecycle, capabilities, vision and prompt budget. Plan and
 * Fail wrap the outcome in a ModelRoutePlan that records the stage, the tier and the configuration
 * version.
 */
using Microsoft.Extensions.Options;

namespace GarneTo.Api.Core.Agent.Models;

/// <summary>
/// Deterministically maps a canonical route request onto an ordered, lifecycle-aware model chain.
/// </summary>
public sealed partial class CanonicalModelRouter(
    ModelProviderRegistry registry,
    IOptionsMonitor<CanonicalRoutingOptions> canonicalOptions,
    IOptionsMonitor<ProviderRoutingStrategyOptions> providerStrategies,
    IModelRoutingConfigurationSource? runtimeConfiguration = null)
{
public ModelRoutePlan Route(CanonicalRouteRequest request)
    {
        // A runtime configuration source, when present and non-null, overrides the monitored
        // options, so it also decides the ConfigurationVersion reported in the plan.
        var options = runtimeConfiguration?.CanonicalRouting ?? canonicalOptions.CurrentValue;
        var profiles = registry.GetProfiles();
        IReadOnlyList<ModelProfile> tierProfiles;
        IReadOnlyList<string> chain;

        // Byok requests only consider ByokEligible profiles of the named provider, matched
        // case-insensitively, and take their chain from the provider strategy for the task type. A
        // null provider becomes the empty string.
        if (request.Tier == AccessTier.Byok)
        {
            var provider = request.ByokProvider ?? string.Empty;
            tierProfiles = profiles.Where(p => p.ByokEligible && string.Equals(p.Provider, provider, StringComparison.OrdinalIgnoreCase)).ToArray();
            chain = ProviderRoutingStrategyResolver.ResolveChain(runtimeConfiguration?.ProviderStrategies ?? providerStrategies.CurrentValue, provider, request.TaskType);
        }
        else
        {
            tierProfiles = ModelTierFilter.FilterForTier(profiles, request.Tier, request.RequiresVision);
            chain = options.ChainFor(request.Stage, request.Complexity);
        }

        // Fixed mode applies only when a model id is actually given. On success the plan reports a
        // one-item chain holding just that id. If the model is missing or ineligible and fallback
        // is off, the request fails without a chain; otherwise routing falls through to the normal
        // chain.
        if (request.Mode == RoutingMode.Fixed && !string.IsNullOrWhiteSpace(request.FixedModelId))
        {
            var fixedProfile = tierProfiles.FirstOrDefault(p =>
                string.Equals(p.ModelId, request.FixedModelId, StringComparison.OrdinalIgnoreCase));
            if (fixedProfile is not null && IsEligible(fixedProfile, request))
                return Plan(request, options, fixedProfile, [request.FixedModelId]);

            if (!request.FixedFallbackAllowed)
                return Fail(request, options, $"Fixed model '{request.FixedModelId}' is unavailable or unsuitable for this stage.");
        }

        // Chain order is priority order: ids with no matching profile in this tier, or whose
        // profile fails eligibility, are skipped. For example, with chain [a, b] and a retired, b
        // is chosen.
        foreach (var modelId in chain)
        {
            var profile = tierProfiles.FirstOrDefault(p =>
                string.Equals(p.ModelId, modelId, StringComparison.OrdinalIgnoreCase) &&
                IsEligible(p, request));
            if (profile is not null)
                return Plan(request, options, profile, chain);
        }

        // This last resort ignores the chain and takes the first eligible profile in registry
        // order, though AttemptedChain still reports the chain that was tried.
        var fallback = tierProfiles.FirstOrDefault(p => IsEligible(p, request));
        return fallback is not null
            ? Plan(request, options, fallback, chain)
            : Fail(request, options, "No enabled model satisfies the tier, capability, and budget constraints.", chain);
    }

    private static bool IsEligible(ModelProfile profile, CanonicalRouteRequest request) =>
        !profile.Lifecycle.IsRetired &&
        HasCapabilities(profile, request.RequiredCapabilities) &&
        (!request.RequiresVision || profile.Capabilities.Contains(ModelCapability.Vision)) &&
        FitsBudget(profile, request.EstimatedPromptTokens);

    /// <summary>
    /// A non-positive MaxContextTokens means no limit. With a limit of 8000, a 9000-token prompt is
    /// rejected, while an estimate of 0 fits any limit.
    /// </summary>
    private static bool FitsBudget(ModelProfile profile, int estimatedPromptTokens) =>
        profile.MaxContextTokens <= 0 || estimatedPromptTokens <= profile.MaxContextTokens;

    private static ModelRoutePlan Plan(
        CanonicalRouteRequest request,
        CanonicalRoutingOptions options,
        ModelProfile profile,
        IReadOnlyList<string>? chain) => new(
        Succeeded: true,
        Provider: profile.Provider,
        ModelId: profile.ModelId,
        Profile: profile,
        Stage: request.Stage,
        Complexity: request.Complexity,
        Tier: request.Tier,
        Mode: request.Mode,
        ConfigurationVersion: options.ConfigurationVersion,
        AttemptedChain: chain);

    /// <summary>
    /// Failures keep the request's stage, complexity, tier and mode so callers can report them. The
    /// chain stays null for fixed-model failures.
    /// </summary>
    private static ModelRoutePlan Fail(
        CanonicalRouteRequest request,
        CanonicalRoutingOptions options,
        string reason,
        IReadOnlyList<string>? chain = null) => new(
        Succeeded: false,
        Provider: null,
        ModelId: null,
        Profile: null,
        Stage: request.Stage,
        Complexity: request.Complexity,
        Tier: request.Tier,
        Mode: request.Mode,
        ConfigurationVersion: options.ConfigurationVersion,
        AttemptedChain: chain,
        FailureReason: reason);
}
