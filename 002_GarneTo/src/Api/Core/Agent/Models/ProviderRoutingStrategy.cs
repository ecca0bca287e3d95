namespace GarneTo.Api.Core.Agent.Models;

/// <summary>
/// Which models a provider should use for a given task type.
/// </summary>
public sealed record ProviderRoutingStrategy
{
    /// <summary>Provider this strategy applies to (e.g. "deepseek", "gemini").</summary>
    public string Provider { get; init; } = string.Empty;

    /// <summary>
    /// Model chains keyed by task type. Each value lists a primary model and its
    /// fallbacks for that task type.
    /// </summary>
    public Dictionary<string, List<string>> TaskChains { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Fallback chain used when no task type is available.</summary>
    public List<string> DefaultChain { get; init; } = [];
}
