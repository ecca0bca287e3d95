namespace GarneTo.Api.Core.Agent.Models;

/// <summary>
/// Restricts a resolved model chain to the models a given access tier is
/// permitted to use, based on each profile's <see cref="ModelProfile.AllowedTiers"/>
/// and <see cref="ModelProfile.ManagedEligible"/>.
///
/// Pure function over already-resolved profiles: no I/O, no DI state, no
/// dependence on which source the candidates came from.
/// </summary>
public static class ModelTierFilter
{
    private const string DeepSeek = "deepseek";
    private const string Gemini = "gemini";

    /// <summary>
    /// Returns the candidates a request for <paramref name="tier"/> may actually
    /// be served by, preserving the input order.
    /// </summary>
    /// <param name="requiresVision">True when the routed request carries image blocks.</param>
    /// <returns>An empty list means nothing the tier may use is available; callers
    /// fail closed with a clear error rather than silently widening the list.</returns>
    public static IReadOnlyList<ModelProfile> FilterForTier(
        IEnumerable<ModelProfile> profiles,
        AccessTier tier,
        bool requiresVision)
    {
        // An empty AllowedTiers list lets every tier through at this step; the tier switch below
        // still limits Free and unknown tiers.
        IEnumerable<ModelProfile> eligible = profiles
            .Where(p => p.Enabled && p.ManagedEligible && p.AllowsTier(tier));

        // Vision capability is always a hard constraint: a provider that cannot
        // accept the request's image blocks must not end up first in the chain.
        IEnumerable<ModelProfile> candidates = tier switch
        {
            // Free: DeepSeek and, only when the request has images, a
            // vision-capable Gemini model.
            AccessTier.Free => eligible.Where(p =>
                IsProvider(p, DeepSeek) ||
                (requiresVision && IsProvider(p, Gemini) &&
                    p.Capabilities.Contains(ModelCapability.Vision))),

            // Paid: the full managed catalog, unchanged.
            // Every other tier is served no managed models and fails closed.
            AccessTier.Paid => eligible,
            _ => [],
        };

        // This runs after the tier switch, so Paid requests with images are also limited to Vision
        // profiles. DeepSeek profiles without Vision are dropped for Free.
        if (requiresVision)
        {
            candidates = candidates.Where(p => p.Capabilities.Contains(ModelCapability.Vision));
        }

        return candidates.ToArray();
    }

    private static bool IsProvider(ModelProfile profile, string provider) =>
        string.Equals(profile.Provider, provider, StringComparison.OrdinalIgnoreCase);
}
