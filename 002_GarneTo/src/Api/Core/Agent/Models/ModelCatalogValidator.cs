namespace GarneTo.Api.Core.Agent.Models;

/// <summary>
/// Validates a model catalog before it is used for routing or billing.
///
/// Catalog errors must fail loudly: a malformed `appsettings` section, a duplicated
/// profile, or a non-positive pricing figure is far cheaper to catch at boot than to
/// diagnose from a 503 or a wrong credit charge in production.
/// </summary>
public static class ModelCatalogValidator
{
    /// <summary>Returns the list of human-readable validation problems (empty when valid).</summary>
    public static IReadOnlyList<string> Validate(IEnumerable<ModelProfile> profiles, bool requireManagedPricing = false)
    {
        var problems = new List<string>();
        // A list is used as it is; any other sequence is copied so that the two passes below do
        // not enumerate it twice.
        var source = profiles as IReadOnlyList<ModelProfile> ?? profiles.ToArray();

        // The provider/modelId pair must be unique; a duplicate makes routing ambiguous.
        foreach (string duplicate in source
            .GroupBy(p => $"{p.Provider}/{p.ModelId}", StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key))
        {
            problems.Add($"Duplicate model profile id '{duplicate}'.");
        }

        foreach (ModelProfile profile in source)
        {
            string id = $"{profile.Provider}/{profile.ModelId}";

            if (string.IsNullOrWhiteSpace(profile.Provider) || string.IsNullOrWhiteSpace(profile.ModelId))
            {
                problems.Add($"Model profile '{id}' is missing a provider or model id.");
                // The remaining checks are skipped, because the id in their messages would be
                // partial.
                continue;
            }

            if (profile.MaxContextTokens < 0)
                problems.Add($"Model profile '{id}' has a negative MaxContextTokens.");

            if (profile.MaxOutputTokens < 0)
                problems.Add($"Model profile '{id}' has a negative MaxOutputTokens.");

            // MaxContextTokens of 0 means unset, so the output limit is not compared. For example,
            // 0/8000 passes and 4000/8000 fails.
            if (profile.MaxContextTokens > 0 && profile.MaxOutputTokens > profile.MaxContextTokens)
                problems.Add($"Model profile '{id}' has MaxOutputTokens ({profile.MaxOutputTokens}) greater than MaxContextTokens ({profile.MaxContextTokens}).");

            foreach (string tier in profile.AllowedTiers)
            {
                // These are parsed with the same case-insensitive rule as ModelProfile.AllowsTier,
                // so a name rejected here would be ignored during routing.
                if (!Enum.TryParse<AccessTier>(tier, ignoreCase: true, out _))
                    problems.Add($"Model profile '{id}' lists unknown access tier '{tier}'.");
            }

            if (profile.Pricing.HasNegativeRate)
                problems.Add($"Model profile '{id}' has a negative price rate.");

            // A managed billing model must carry configured, dated prices; otherwise a
            // paid model would be billed without configured rates.
            if (requireManagedPricing && profile.Enabled && profile.ManagedEligible && !profile.IsLocal)
            {
                if (!profile.Pricing.HasRates)
                    problems.Add($"Enabled managed model profile '{id}' has no pricing; managed billing needs configured rates.");

                if (string.IsNullOrWhiteSpace(profile.Pricing.PricedOn))
                    problems.Add($"Enabled managed model profile '{id}' has no PricedOn date; prices must be date-stamped.");
            }

            // A retired model may remain in the catalog for transactions, but must
            // never be enabled for new traffic.
            if (profile.Enabled && profile.Lifecycle.IsRetired)
                problems.Add($"Model profile '{id}' is retired but still enabled.");

            // Routing is reachable per surface: current managed traffic resolves
            // managed-eligible profiles, while BYOK resolves byok-eligible ones.
            // Failing both means an enabled profile can never serve a request.
            if (profile.Enabled && !profile.ManagedEligible && !profile.ByokEligible)
                problems.Add($"Model profile '{id}' is enabled but neither managed- nor BYOK-eligible (unusable).");
        }

        return problems;
    }

    /// <summary>Throws an informative <see cref="InvalidOperationException"/> if the catalog is invalid.</summary>
    public static void ValidateOrThrow(IEnumerable<ModelProfile> profiles, bool requireManagedPricing = false)
    {
        // All problems are gathered before the throw, so one error lists every fault at once.
        IReadOnlyList<string> problems = Validate(profiles, requireManagedPricing);
        if (problems.Count > 0)
        {
            throw new InvalidOperationException(
                "Invalid model catalog configuration:" + Environment.NewLine +
                string.Join(Environment.NewLine, problems));
        }
    }
}
