/*
 * Turns a generation request into an upstream call: the canonical router picks a provider and
 * model, the adapter registered for that provider is found, and the adapter runs the call. Resolve
 * only builds a plan. ExecuteAsync resolves first, then calls the adapter, and reports the reason
 * whenever routing declines. CanServe repeats the routing check at Small complexity.
 */
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Contracts.Cloud;
using GarneTo.Cloud.ModelGateway.Providers;

namespace GarneTo.Cloud.ModelGateway.Execution;

public sealed record ModelExecutionResult(
    bool Routed,
    string? SelectedProvider,
    string? SelectedModel,
    CloudModelResult? Result,
    string? RouteFailureReason = null);

public sealed record ModelExecutionPlan(
    bool Routed,
    string? SelectedProvider,
    string? SelectedModel,
    ICloudModelProvider? Adapter,
    CloudModelCall? Call,
    string? RouteFailureReason)
{
    public static ModelExecutionPlan NotRouted(string? provider, string? model, string reason)
        => new(false, provider, model, null, null, reason);
}

/// <summary>
/// Executes the chain in one place: canonical routing -> provider adapter -> upstream call.
/// </summary>
public sealed class ModelExecutionRouter(
    CanonicalModelRouter router,
    IEnumerable<ICloudModelProvider> providers)
{
    /// <summary>
    /// Provider ids match case-insensitively. ToDictionary throws during construction if two
    /// adapters share an id under that comparison.
    /// </summary>
    private readonly IReadOnlyDictionary<string, ICloudModelProvider> _providers = providers
        .ToDictionary(provider => provider.ProviderId, StringComparer.OrdinalIgnoreCase);

    public async Task<ModelExecutionResult> ExecuteAsync(
        ModelGenerateRequest request,
        AccessTier tier,
        CloudReasoningLevel reasoning = CloudReasoningLevel.Medium,
        CancellationToken cancellationToken = default)
    {
        var plan = Resolve(request, tier, reasoning);
        if (!plan.Routed)
        {
            return new ModelExecutionResult(false, plan.SelectedProvider, plan.SelectedModel, null, plan.RouteFailureReason);
        }

        // Both values are non-null here because Resolve sets Routed to true only together with an
        // adapter and a call.
        var result = await plan.Adapter!.ExecuteAsync(plan.Call!, cancellationToken);
        return new ModelExecutionResult(true, plan.SelectedProvider, plan.SelectedModel, result);
    }

    public ModelExecutionPlan Resolve(
        ModelGenerateRequest request,
        AccessTier tier,
        CloudReasoningLevel reasoning = CloudReasoningLevel.Medium)
    {
        // Vision goes in both as a required capability and as a flag. The request's capability
        // also serves as the task kind.
        var route = router.Route(new CanonicalRouteRequest(
            request.Capability,
            ResolveComplexity(request),
            tier,
            request.RequiresVision ? new[] { ModelCapability.Vision } : Array.Empty<ModelCapability>(),
            request.RequiresVision,
            TaskKind: request.Capability));
        if (!route.Succeeded || route.Provider is null)
        {
            return ModelExecutionPlan.NotRouted(null, null, route.FailureReason ?? "Routing declined the request.");
        }

        // Routing may name a provider that has no adapter here. The plan still keeps that provider
        // and model so the failure can be reported.
        if (!_providers.TryGetValue(route.Provider, out var provider))
        {
            return ModelExecutionPlan.NotRouted(
                route.Provider,
                route.ModelId,
                $"No managed adapter is registered for provider '{route.Provider}'.");
        }

        // The upstream id is preferred over the canonical model id. If routing supplied neither,
        // an empty string is used.
        var callModel = route.UpstreamModelId ?? route.ModelId ?? string.Empty;
        // A reasoning string on the request wins when it parses. Otherwise the caller's default is
        // used, which is Medium unless given.
        var call = new CloudModelCall(
            callModel,
            request.Messages,
            request.MaxOutputTokens,
            null,
            request.JsonResponse,
            ParseReasoning(request.Reasoning) ?? reasoning);
        return new ModelExecutionPlan(true, route.Provider, route.ModelId, provider, call, null);
    }

    /// <summary>Preflight: can the gateway serve this capability for the caller's tier right now?</summary>
    public bool CanServe(string capability, AccessTier tier, bool requiresVision = false)
    {
        if (string.IsNullOrWhiteSpace(capability))
        {
            return false;
        }

        var plan = router.Route(new CanonicalRouteRequest(
            capability,
            TaskComplexity.Small,
            tier,
            requiresVision ? new[] { ModelCapability.Vision } : Array.Empty<ModelCapability>(),
            requiresVision,
            TaskKind: capability));
        // The result is true only when routing succeeded with a provider that also has a
        // registered adapter.
        return plan is not null && plan.Succeeded && plan.Provider is not null && _providers.ContainsKey(plan.Provider);
    }

    /// <summary>
    /// The parse ignores case, so "high" gives High. Blank or unknown text gives null rather than
    /// an error.
    /// </summary>
    private static CloudReasoningLevel? ParseReasoning(string? value)
        => string.IsNullOrWhiteSpace(value) || !Enum.TryParse<CloudReasoningLevel>(value, true, out var parsed)
            ? null
            : parsed;

    private static TaskComplexity ResolveComplexity(ModelGenerateRequest request)
    {
        // An explicit complexity such as "large" overrides classification when it parses.
        if (!string.IsNullOrWhiteSpace(request.Complexity) &&
            Enum.TryParse<TaskComplexity>(request.Complexity, true, out var parsed))
        {
            return parsed;
        }

        // Otherwise the complexity is classified from capability and vision alone, with zero
        // passed for both numeric signals.
        return GarneTo.Api.Core.Agent.Models.TaskComplexityClassifier.Classify(new GarneTo.Api.Core.Agent.Models.TaskComplexitySignals(
            request.Capability,
            0,
            0,
            request.RequiresVision));
    }
}
