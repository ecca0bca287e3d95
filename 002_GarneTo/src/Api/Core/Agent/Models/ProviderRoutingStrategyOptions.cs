namespace GarneTo.Api.Core.Agent.Models;

/// <summary>
/// Per-provider model chains for own-key (BYOK) routing. Binds to the "ProviderRoutingStrategies"
/// section.
/// </summary>
public sealed class ProviderRoutingStrategyOptions
{
    public const string SectionName = "ProviderRoutingStrategies";

    public List<ProviderRoutingStrategy> Strategies { get; init; } = [];
}

public static class ProviderRoutingStrategyResolver
{
    /// <summary>
    /// The provider's chain for the task type, else its default chain; empty when the provider has
    /// no strategy. Provider and task type match case-insensitively.
    /// </summary>
    public static IReadOnlyList<string> ResolveChain(ProviderRoutingStrategyOptions options, string provider, string? taskType)
    {
        var strategy = options.Strategies.FirstOrDefault(s =>
            string.Equals(s.Provider, provider, StringComparison.OrdinalIgnoreCase));
        if (strategy is null)
            return [];

        if (!string.IsNullOrWhiteSpace(taskType))
        {
            var match = strategy.TaskChains.FirstOrDefault(pair =>
                string.Equals(pair.Key, taskType, StringComparison.OrdinalIgnoreCase));
            if (match.Value is { Count: > 0 })
                return match.Value;
        }

        return strategy.DefaultChain;
    }
}
