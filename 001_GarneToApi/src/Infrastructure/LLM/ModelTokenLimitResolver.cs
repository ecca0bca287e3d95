/*
 * Works out token limits for a model name. The context window comes first from a custom model
 * attached to a role in the request's ambient model settings; otherwise it falls back through a
 * per-model override, then the configured default, then a fixed fallback constant. The per-request
 * budget follows the same override chain but is capped by the context window. Completion ceilings
 * are chosen per execution profile.
 */
namespace GarneTo.Api.Infrastructure.LLM;

using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts;

public sealed class ModelTokenLimitResolver : IModelTokenLimitResolver
{
    /// <summary>
    /// Built from a fresh DeepSeekOptions, so it uses only that type's own defaults.
    /// </summary>
    public static readonly ModelTokenLimitResolver Default = new(new DeepSeekOptions());

    private readonly DeepSeekOptions _options;

    public ModelTokenLimitResolver(IOptions<DeepSeekOptions> options)
        : this(options.Value)
    {
    }

    private ModelTokenLimitResolver(DeepSeekOptions options)
    {
        _options = options;
    }

    public int GetContextWindowTokens(string? model = null)
    {
        var custom = ResolveCustom(model);
        return custom?.ContextWindow ?? Resolve(model, _options.ModelContextWindows, _options.DefaultContextWindowTokens, DeepSeekOptions.FallbackContextWindowTokens);
    }

    public int GetPerRequestBudgetTokens(string? model = null)
    {
        var configured = Resolve(model, _options.ModelPerRequestBudgets, _options.PerRequestBudgetTokens, DeepSeekOptions.FallbackPerRequestBudgetTokens);
        // The budget can never exceed the window. For example, a configured budget of 200000 with
        // a window of 128000 returns 128000.
        return Math.Min(configured, GetContextWindowTokens(model));
    }

    /// <summary>
    /// Returns null when no ambient scope is active, when the model is blank, when no role matches,
    /// or when the matching role has no CustomModel.
    /// </summary>
    private static AgentCustomModelInfo? ResolveCustom(string? model)
    {
        var settings = ModelSettingsAmbientContext.Current?.Settings;

        if (settings is null || string.IsNullOrWhiteSpace(model))
        {
            return null;
        }

        // The role assignments are searched before the default role, and the first
        // case-insensitive ModelId match wins.
        return settings.Roles.Values
            .Append(settings.Default)
            .FirstOrDefault(role => string.Equals(role.ModelId, model, StringComparison.OrdinalIgnoreCase))
            ?.CustomModel;
    }

    private static int Resolve(string? model, Dictionary<string, int> overrides, int configuredDefault, int fallback)
    {
        // The override is looked up by the trimmed name, and a non-positive override is skipped.
        // For example, overrides {"m": 0} with a default of 64000 give 64000, and a default of 0
        // gives the fallback.
        if (!string.IsNullOrWhiteSpace(model) &&
            overrides.TryGetValue(model.Trim(), out var modelSpecific) &&
            modelSpecific > 0)
        {
            return modelSpecific;
        }

        return configuredDefault > 0 ? configuredDefault : fallback;
    }

    public int GetProfileMaxCompletionTokens(LlmExecutionProfile profile)
    {
        // Any profile value not listed here uses the Structured settings.
        DeepSeekModelProfileOptions profileOptions = profile switch
        {
            LlmExecutionProfile.Fast => _options.Fast,
            LlmExecutionProfile.Reasoning => _options.Reasoning,
            LlmExecutionProfile.Structured => _options.Structured,
            LlmExecutionProfile.StreamingNarration => _options.StreamingNarration,
            _ => _options.Structured
        };

        return profileOptions.MaxCompletionTokens <= 0 ? 16_000 : profileOptions.MaxCompletionTokens;
    }
}
