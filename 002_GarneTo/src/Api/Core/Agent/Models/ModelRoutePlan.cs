namespace GarneTo.Api.Core.Agent.Models;

/// <summary>
/// Zero estimated tokens always fits any budget; vision can be demanded here or through required
/// capabilities.
/// </summary>
public sealed record CanonicalRouteRequest(
    string Stage,
    TaskComplexity Complexity,
    AccessTier Tier,
    IReadOnlyList<ModelCapability> RequiredCapabilities,
    bool RequiresVision = false,
    int EstimatedPromptTokens = 0,
    string? TaskType = null,
    RoutingMode Mode = RoutingMode.Auto,
    string? FixedModelId = null,
    bool FixedFallbackAllowed = false,
    string? ByokProvider = null);

/// <summary>
/// On failure Provider, ModelId and Profile are null and FailureReason explains why.
/// </summary>
public sealed record ModelRoutePlan(
    bool Succeeded,
    string? Provider,
    string? ModelId,
    ModelProfile? Profile,
    string Stage,
    TaskComplexity Complexity,
    AccessTier Tier,
    RoutingMode Mode,
    string? ConfigurationVersion = null,
    IReadOnlyList<string>? AttemptedChain = null,
    string? FailureReason = null)
{
    /// <summary>
    /// Prefers the profile's upstream id, falling back to the routed id when no profile or override
    /// exists.
    /// </summary>
    public string? UpstreamModelId => Profile?.EffectiveUpstreamModelId ?? ModelId;
}
