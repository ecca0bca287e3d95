namespace GarneTo.Api.Core.Agent.Models;

/// <summary>
/// Zero estimated tokens always fits any budget; vision can be demanded here or through required
/// capabilities. The capability is the routing stage key; the other names callers pass for the
/// same thing (images, input tokens, task kind) fold into the members the router reads.
/// </summary>
public sealed record CanonicalRouteRequest(
    string Capability,
    TaskComplexity Complexity,
    AccessTier Tier,
    IReadOnlyList<ModelCapability> RequiredCapabilities,
    bool RequiresVision = false,
    int EstimatedPromptTokens = 0,
    string? TaskType = null,
    RoutingMode Mode = RoutingMode.Auto,
    string? FixedModelId = null,
    bool FixedFallbackAllowed = false,
    string? ByokProvider = null,
    string? TaskKind = null,
    bool HasImages = false,
    string? StageName = null,
    bool RequireStructuredOutput = false,
    int EstimatedInputTokens = 0,
    string? RoutingCouncilId = null)
{
    public string Stage => Capability;

    public bool RequiresVision { get; init; } = RequiresVision || HasImages;

    public int EstimatedPromptTokens { get; init; } = Math.Max(EstimatedPromptTokens, EstimatedInputTokens);

    public string? TaskType { get; init; } = TaskType ?? TaskKind ?? RoutingCouncilId ?? StageName;

    public IReadOnlyList<ModelCapability> RequiredCapabilities { get; init; } =
        RequireStructuredOutput && !RequiredCapabilities.Contains(ModelCapability.StructuredOutput)
            ? [.. RequiredCapabilities, ModelCapability.StructuredOutput]
            : RequiredCapabilities;
}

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
