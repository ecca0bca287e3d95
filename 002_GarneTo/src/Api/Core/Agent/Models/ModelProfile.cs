namespace GarneTo.Api.Core.Agent.Models;

/// <summary>
/// Lifecycle metadata for a catalog entry. A retired model may stay in the
/// catalog but must be disabled.
/// </summary>
public sealed class ModelLifecycleOptions
{
    /// <summary>Typed lifecycle state consumed by the catalog validator.</summary>
    public ModelLifecycleStatus Status { get; init; }

    /// <summary>
    /// Deprecated is not checked by the validator; only Retired conflicts with Enabled.
    /// </summary>
    public bool IsRetired => Status == ModelLifecycleStatus.Retired;
    public bool IsDeprecated => Status == ModelLifecycleStatus.Deprecated;
    public string EffectiveDate { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;
}

/// <summary>
/// Per-model pricing used by managed billing. Rates are USD per one million tokens
/// (cached input given separately from uncached input). Catalog validation can
/// require configured, dated rates for every enabled managed model.
/// </summary>
public sealed class ModelPricingOptions
{
    /// <summary>USD per 1M uncached input tokens.</summary>
    public double InputPerMillion { get; init; }

    /// <summary>USD per 1M cached input tokens.</summary>
    public double CachedInputPerMillion { get; init; }

    /// <summary>USD per 1M output tokens.</summary>
    public double OutputPerMillion { get; init; }

    /// <summary>USD per server tool call, added on top of tokens.</summary>
    public double ToolChargeUsd { get; init; }

    /// <summary>Operator-assigned pricing-version label.</summary>
    public string PriceVersion { get; init; } = string.Empty;

    /// <summary>Date these prices were taken from the provider pricing page (ISO yyyy-MM-dd).</summary>
    public string PricedOn { get; init; } = string.Empty;

    /// <summary>
    /// Any single positive rate is enough. For example, a model priced only at a 0.01 tool charge
    /// has zero token rates and still counts as priced.
    /// </summary>
    public bool HasRates =>
        InputPerMillion > 0 || CachedInputPerMillion > 0 || OutputPerMillion > 0 || ToolChargeUsd > 0;

    /// <summary>True when any configured rate is negative (always a configuration error).</summary>
    public bool HasNegativeRate =>
        InputPerMillion < 0 || CachedInputPerMillion < 0 || OutputPerMillion < 0 || ToolChargeUsd < 0;
}

/// <summary>
/// A catalog entry for one provider model: routing metadata, capabilities,
/// tier eligibility and per-model pricing.
/// </summary>
public sealed record ModelProfile
{
    public string Provider { get; init; } = string.Empty;
    public string ModelId { get; init; } = string.Empty;
    /// <summary>
    /// Record equality compares these lists by reference, so two profiles with equal contents in
    /// separate lists are not equal.
    /// </summary>
    public IReadOnlyList<ModelCapability> Capabilities { get; init; } = new List<ModelCapability>();
    public IReadOnlyList<string> PreferredStages { get; init; } = new List<string>();
    public int MaxContextTokens { get; init; }
    public string CostTier { get; init; } = "unknown";
    /// <summary>
    /// Lower values are chosen first by the registry; 100 is the default when a value is not set.
    /// </summary>
    public int Priority { get; init; } = 100;
    /// <summary>
    /// Entries are enabled and eligible for both managed and BYOK use unless the configuration says
    /// otherwise.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// True when this is a local model. Derived from the Local capability rather
    /// than a name pattern.
    /// </summary>
    public bool IsLocal => Capabilities.Contains(ModelCapability.Local);
    public string DisplayName { get; init; } = string.Empty;
    public string UpstreamModelId { get; init; } = string.Empty;
    public int MaxOutputTokens { get; init; }

    /// <summary>
    /// May be served by this gateway's own (managed) upstream provider keys, so
    /// its tokens are billable against the caller's managed credits.
    /// </summary>
    public bool ManagedEligible { get; init; } = true;

    /// <summary>
    /// May be served with caller-supplied (BYOK) provider keys.
    /// </summary>
    public bool ByokEligible { get; init; } = true;

    /// <summary>
    /// Access tiers allowed to use this model.
    /// </summary>
    public IReadOnlyList<string> AllowedTiers { get; init; } = new List<string>();

    /// <summary>Per-model price rates used by provider adapters and managed billing.</summary>
    public ModelPricingOptions Pricing { get; init; } = new();

    /// <summary>Lifecycle state of this catalog entry.</summary>
    public ModelLifecycleOptions Lifecycle { get; init; } = new();

    /// <summary>
    /// The model id sent upstream to the provider: the configured
    /// UpstreamModelId, or the routing ModelId when one isn't set.
    /// </summary>
    public string EffectiveUpstreamModelId =>
        string.IsNullOrWhiteSpace(UpstreamModelId) ? ModelId : UpstreamModelId;

    /// <summary>
    /// A blank or whitespace DisplayName falls back to ModelId, in the same way as
    /// EffectiveUpstreamModelId.
    /// </summary>
    public string EffectiveDisplayName =>
        string.IsNullOrWhiteSpace(DisplayName) ? ModelId : DisplayName;

    /// <summary>
    /// An empty list allows every tier. Names that do not parse are skipped, not rejected, so a
    /// list of only unknown names allows no tier.
    /// </summary>
    public bool AllowsTier(AccessTier tier) =>
        AllowedTiers.Count == 0 || AllowedTiers.Any(name =>
            Enum.TryParse<AccessTier>(name, ignoreCase: true, out var allowed) && allowed == tier);
}
