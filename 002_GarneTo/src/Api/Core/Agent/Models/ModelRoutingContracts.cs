namespace GarneTo.Api.Core.Agent.Models;

public enum ModelLifecycleStatus
{
    Active,
    Deprecated,
    Retired,
}

public interface IModelRoutingConfigurationSource
{
    /// <summary>
    /// Snapshot of real provider/model configuration.
    /// </summary>
    ModelProviderRegistryOptions Registry { get; }

    CanonicalRoutingOptions CanonicalRouting { get; }

    ProviderRoutingStrategyOptions ProviderStrategies { get; }
}

public enum RoutingMode
{
    Auto,
    Fixed,
    Cascade,
    CloudManaged,
    /// <summary>The worker reads a user's pinned model under these names; it is set as Fixed.</summary>
    FixedModel = Fixed,
    UserFixed = Fixed,
}

/// <summary>
/// Parsed case-insensitively from request text. CanServe always checks at Small, while Resolve may
/// use any level.
/// </summary>
public enum TaskComplexity
{
    Tiny,
    Small,
    Medium,
    Large,
    Enterprise,
}
