using Microsoft.Extensions.Options;

namespace GarneTo.Cloud.ModelGateway.Providers.DeepSeek;

/// <summary>
/// Holds the upstream DeepSeek model id used for the logical "pro" tier and resolves requested
/// model ids to the id sent upstream.
/// </summary>
public static class DeepSeekModelAliasPolicy
{
    /// <summary>The upstream id treated as the logical "pro" model.</summary>
    public const string LogicalProModel = "deepseek-v4-pro";

    /// <summary>
    /// Only trims surrounding whitespace; ids, including the "pro" one, are not remapped.
    /// </summary>
    public static string ResolveUpstream(string modelId, DateTimeOffset utcNow)
        // `utcNow` is intentionally unused until a time-windowed rollout needs it.
        => modelId.Trim();
}
