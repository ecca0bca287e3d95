/*
 * Merges the configured catalog profiles with the profiles each registered IModelProvider reports,
 * keeps only enabled ones and sorts them, then answers three questions over that list: all
 * profiles, the best one for a stage and capability set, and those whose provider is currently
 * available. The options are re-read on every call through CurrentOptions, so configuration
 * changes apply without rebuilding the registry, while the provider set is fixed at construction.
 */
using Microsoft.Extensions.Options;

namespace GarneTo.Api.Core.Agent.Models;

public sealed class ModelProviderRegistryOptions
{
    public const string SectionName = "ModelProviders";
    public string? DefaultModelId { get; init; }
    public string? DefaultProvider { get; init; }
    public List<ModelProfile> Profiles { get; init; } = [];
}

public sealed partial class ModelProviderRegistry
{
    private readonly IOptionsMonitor<ModelProviderRegistryOptions> _options;
    private readonly IReadOnlyList<IModelProvider> _providers;
    private readonly IModelRoutingConfigurationSource? _runtimeConfiguration;

    public ModelProviderRegistry(
        IOptionsMonitor<ModelProviderRegistryOptions> options,
        IEnumerable<IModelProvider> providers,
        IModelRoutingConfigurationSource? runtimeConfiguration = null)
    {
        _options = options;
        _providers = providers.ToArray();
        _runtimeConfiguration = runtimeConfiguration;
    }

    /// <summary>
    /// Sorted by ascending Priority, with ties broken case-insensitively by Provider and then
    /// ModelId. "First" in Resolve therefore means the lowest Priority number.
    /// </summary>
    public IReadOnlyList<ModelProfile> GetProfiles() =>
        CurrentOptions.Profiles
            .Concat(_providers.SelectMany(provider => provider.GetProfiles()))
            .Where(profile => profile.Enabled)
            .OrderBy(profile => profile.Priority)
            .ThenBy(profile => profile.Provider, StringComparer.OrdinalIgnoreCase)
            .ThenBy(profile => profile.ModelId, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    public ModelProfile? Resolve(
        string? stage = null,
        IEnumerable<ModelCapability>? requiredCapabilities = null,
        bool allowFallback = true)
    {
        var capabilities = requiredCapabilities?.ToArray() ?? [];
        ModelProfile[] profiles = GetProfiles()
            .Where(profile => HasCapabilities(profile, capabilities))
            .ToArray();

        // A stage preference wins over the configured default. The winner is the highest-ranked
        // capable profile whose PreferredStages contains the stage, compared ignoring case.
        if (!string.IsNullOrWhiteSpace(stage))
        {
            ModelProfile? stageMatch = profiles.FirstOrDefault(profile =>
                profile.PreferredStages.Any(preferred =>
                    string.Equals(preferred, stage, StringComparison.OrdinalIgnoreCase)));
            if (stageMatch is not null)
                return stageMatch;
        }

        ModelProviderRegistryOptions options = CurrentOptions;
        // A blank DefaultProvider or DefaultModelId acts as a wildcard. For example, with only
        // DefaultProvider "gemini" set, the first capable gemini profile matches. With both blank,
        // the first profile matches outright, so allowFallback makes no difference.
        ModelProfile? defaultMatch = profiles.FirstOrDefault(profile =>
            (string.IsNullOrWhiteSpace(options.DefaultProvider) ||
             string.Equals(profile.Provider, options.DefaultProvider, StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrWhiteSpace(options.DefaultModelId) ||
             string.Equals(profile.ModelId, options.DefaultModelId, StringComparison.OrdinalIgnoreCase)));
        // With allowFallback false and no default match, the result is null even when capable
        // profiles exist.
        return defaultMatch ?? (allowFallback ? profiles.FirstOrDefault() : null);
    }

    public async ValueTask<IReadOnlyList<ModelProfile>> GetAvailableProfilesAsync(CancellationToken cancellationToken = default)
    {
        var availableProviders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (IModelProvider provider in _providers)
        {
            if (await provider.IsAvailableAsync(cancellationToken).ConfigureAwait(false))
                availableProviders.Add(provider.ProviderName);
        }

        // When no provider reports itself available, the profiles are returned unfiltered.
        // Otherwise a profile is kept if its provider is available, or if no registered provider
        // has its name.
        return GetProfiles()
            .Where(profile => availableProviders.Count == 0 ||
                              availableProviders.Contains(profile.Provider) ||
                              IsConfigOnlyProvider(profile.Provider))
            .ToArray();
    }

    private bool IsConfigOnlyProvider(string provider) =>
        _providers.All(registered =>
            !string.Equals(registered.ProviderName, provider, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A non-null runtime registry replaces the options snapshot entirely; the two are not merged.
    /// </summary>
    private ModelProviderRegistryOptions CurrentOptions =>
        _runtimeConfiguration?.Registry ?? _options.CurrentValue;
}
