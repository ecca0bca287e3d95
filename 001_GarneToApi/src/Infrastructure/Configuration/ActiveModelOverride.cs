/*
 * Turns the single ActiveModel setting into a flat map of configuration paths to values, meant to
 * point every model setting at one model. A blank or missing ActiveModel yields an empty map, and
 * the fallback list is then ignored. Otherwise the active model and its deduplicated fallbacks
 * form an ordered queue. That queue overwrites fixed model keys, legacy and canonical stage routes
 * and the default chain, and is appended to the model and provider allow-lists. Vision stages are
 * changed only when the active model's profile lists the Vision capability.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;

namespace GarneTo.Api.Infrastructure.Configuration;

/// <summary>Expands the top-level ActiveModel value into every model the backend can reach for -
/// canonical routing, the legacy router's per-stage map, the legacy default, and the per-stage
/// queues. One key, not one per call site.</summary>
public static class ActiveModelOverride
{
    public const string KeyName = "ActiveModel";
    public const string FallbacksKeyName = "ActiveModelFallbacks";

    public static IReadOnlyDictionary<string, string> Expand(IConfiguration configuration)
    {
        var active = configuration[KeyName]?.Trim();
        if (string.IsNullOrWhiteSpace(active))
        {
            return new Dictionary<string, string>();
        }

        // The queue always starts with the active model. Fallbacks are trimmed, and blank ones or
        // case-insensitive repeats are dropped: active "m1" with fallbacks ["M1", " m2 ", "m2"]
        // gives [m1, m2].
        var queue = new List<string>([active]);
        foreach (var fallback in configuration.GetSection(FallbacksKeyName).GetChildren())
        {
            var model = fallback.Value?.Trim();
            if (!string.IsNullOrWhiteSpace(model) && !queue.Contains(model, StringComparer.OrdinalIgnoreCase))
            {
                queue.Add(model);
            }
        }

        // Keys compare case-insensitively, so a later write to the same path in another casing
        // replaces the entry instead of adding a second one.
        var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["CanonicalRouting:Enabled"] = "true",
            ["ModelRouting:PlannerModel"] = active,
            ["ModelRouting:StandardExecutionModel"] = active,
            ["ModelRouting:HardEditModel"] = active,
            ["EnterpriseAdmin:TeamPolicy:ModelRouting:PlannerModel"] = active,
            ["EnterpriseAdmin:TeamPolicy:ModelRouting:StandardExecutionModel"] = active,
            ["EnterpriseAdmin:TeamPolicy:ModelRouting:HardEditModel"] = active,
            ["IncrementalScaffold:GenerationModel"] = active,
            ["Agent:DefaultModel"] = active
        };
        // Vision stages take the active model only when it publishes the vision capability.
        var visionCapable = IsVisionCapable(configuration, active);

        // The legacy per-stage map holds one model per stage, so it gets only the active model,
        // never the fallbacks.
        foreach (var stage in ChildKeys(configuration, "ModelRouter:StageRoutes"))
        {
            if (visionCapable || !IsVisionStage(stage))
            {
                overrides[$"ModelRouter:StageRoutes:{stage}"] = active;
            }
        }

        // Canonical routes nest stage, then quality tier, then an indexed chain; every tier of a
        // stage that is not skipped receives the whole queue.
        foreach (var stage in ChildKeys(configuration, "CanonicalRouting:StageRoutes"))
        {
            if (!visionCapable && IsVisionStage(stage))
            {
                continue;
            }
            foreach (var qualityTier in ChildKeys(configuration, $"CanonicalRouting:StageRoutes:{stage}"))
            {
                WriteChain(configuration, overrides, $"CanonicalRouting:StageRoutes:{stage}:{qualityTier}", queue);
            }
        }

        WriteChain(configuration, overrides, "CanonicalRouting:DefaultChain", queue);
        AppendToList(configuration, overrides, "AgentPolicyControls:ModelRestrictions", queue);
        AppendToList(configuration, overrides, "EnterpriseAdmin:TeamPolicy:AllowedModels", queue);
        // Only models that some profile maps to a provider contribute one; AppendToList drops
        // repeats, so two models on one provider add that provider once.
        AppendToList(configuration, overrides, "EnterpriseAdmin:ProviderSecurity:AllowedProviders", [
            .. queue
                .Select(model => ProviderFor(configuration, model))
                .Where(provider => !string.IsNullOrWhiteSpace(provider))
                .Select(provider => provider!)]);
        return overrides;
    }

    /// <summary>
    /// This is a substring test, so any stage whose key contains "vision" in any casing counts.
    /// </summary>
    private static bool IsVisionStage(string stage)
        => stage.Contains("vision", StringComparison.OrdinalIgnoreCase);

    /// <summary>The provider a model is registered under, so provider allowlists can admit it
    /// without a second hand-maintained list. A model that no profile publishes contributes
    /// nothing: the allow-list only ever names a provider that serves the active model.</summary>
    private static string? ProviderFor(IConfiguration configuration, string model)
    {
        // The first profile whose ModelId matches wins; later profiles with the same ModelId are
        // never read.
        foreach (var profile in configuration.GetSection("ModelProviders:Profiles").GetChildren())
        {
            if (string.Equals(profile["ModelId"], model, StringComparison.OrdinalIgnoreCase))
            {
                return profile["Provider"];
            }
        }
        return null;
    }

    /// <summary>Whether the active model publishes the vision capability.</summary>
    private static bool IsVisionCapable(IConfiguration configuration, string model)
    {
        foreach (var profile in configuration.GetSection("ModelProviders:Profiles").GetChildren())
        {
            if (string.Equals(profile["ModelId"], model, StringComparison.OrdinalIgnoreCase))
            {
                // Only the first matching profile's capability list is checked. A model with no
                // profile is treated as lacking vision.
                return profile.GetSection("Capabilities").GetChildren()
                    .Any(capability => string.Equals(capability.Value, "Vision", StringComparison.OrdinalIgnoreCase));
            }
        }
        return false;
    }

    /// <summary>
    /// Blank keys are dropped, and the result is materialized before the caller iterates over it.
    /// </summary>
    private static IEnumerable<string> ChildKeys(IConfiguration configuration, string section) => configuration
        .GetSection(section)
        .GetChildren()
        .Select(child => child.Key)
        .Where(key => !string.IsNullOrWhiteSpace(key))
        .ToArray();

    /// <summary>
    /// Writes the queue into the chain's indexed slots. For queue [a, b] over an authored chain of
    /// four entries, slots 0 and 1 become a and b, and slots 2 and 3 become empty strings.
    /// </summary>
    private static void WriteChain(
        IConfiguration configuration,
        IDictionary<string, string> values,
        string chainSection,
        IReadOnlyList<string> queue)
    {
        for (var index = 0; index < queue.Count; index++)
        {
            values[$"{chainSection}:{index}"] = queue[index];
        }
        // Every authored slot past the queue's end is blanked, so a shorter queue does not
        // leave the authored entries beyond it in force.
        for (var index = queue.Count; index < configuration.GetSection(chainSection).GetChildren().Count(); index++)
        {
            values[$"{chainSection}:{index}"] = string.Empty;
        }
    }

    /// <summary>
    /// Appends models after the authored entries, leaving those entries untouched. The set is
    /// seeded with the authored non-blank values, so a model already listed, or repeated in the
    /// input, is skipped. With authored [x, y] and models [y, z], only z is written, at index 2.
    /// </summary>
    private static void AppendToList(
        IConfiguration configuration,
        IDictionary<string, string> values,
        string section,
        IReadOnlyList<string> models)
    {
        var existing = configuration
            .GetSection(section)
            .GetChildren()
            .Select(entry => entry.Value)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The start index counts every authored child, blank ones included, so new entries never
        // overwrite an authored slot.
        var index = configuration.GetSection(section).GetChildren().Count();
        foreach (var model in models)
        {
            if (!existing.Add(model))
            {
                continue;
            }
            values[$"{section}:{index}"] = model;
            index++;
        }
    }
}
