/*
 * Holds versioned routing settings, chiefly a table of model chains keyed by stage, then by
 * complexity, with a default chain used when the table has no usable entry.
 */
namespace GarneTo.Api.Core.Agent.Models;

/// <summary>Versioned, stage-aware routing defaults.</summary>
public sealed class CanonicalRoutingOptions
{
    public const string SectionName = "CanonicalRouting";
    public bool Enabled { get; init; }
    public string? ConfigurationVersion { get; init; }
    public string? DevAccessTierOverride { get; init; }

    public Dictionary<string, Dictionary<string, List<string>>> StageRoutes { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);

    public List<string> DefaultChain { get; init; } = [];

    public IReadOnlyList<string> ChainFor(string stage, TaskComplexity complexity)
    {
        // Stage keys match case-insensitively. The lookup tries the exact complexity key, then the
        // "*" wildcard, then DefaultChain, and empty lists are skipped, so an empty specific list
        // falls through to "*".
        if (StageRoutes.TryGetValue(stage, out var byComplexity))
        {
            if (byComplexity.TryGetValue(TaskComplexityClassifier.ToKey(complexity), out var specific) && specific.Count > 0)
                return specific;
            if (byComplexity.TryGetValue("*", out var any) && any.Count > 0)
                return any;
        }

        return DefaultChain;
    }
}
