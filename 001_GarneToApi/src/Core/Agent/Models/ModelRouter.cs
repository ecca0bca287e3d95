/*
 * Chooses a model profile for a pipeline stage from the registry, under a global prompt-token cap
 * and per-model context limits. Route reads the current options on each call, so configuration
 * changes apply without rebuilding the router. It tries three steps in order: the stage's
 * configured model id, then registry resolution for the stage, then the same resolution for the
 * configured fallback stage. Every outcome is a ModelRouteResult carrying a success flag,
 * provider, model id, the requested stage, a failure reason and the chosen profile.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Options;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Models;

public sealed partial class ModelRouter
{
    private readonly ModelProviderRegistry _registry;
    private readonly IOptionsMonitor<ModelRouterOptions> _options;

    public ModelRouter(ModelProviderRegistry registry, IOptionsMonitor<ModelRouterOptions> options)
    {
        _registry = registry;
        _options = options;
    }

    public ThinkingLevel ResolveThinkingLevel(string stage)
    {
        return _options.CurrentValue.ResolveThinkingLevel(stage);
    }

    public ModelRouteResult Route(ModelRouteRequest request)
    {
        var options = _options.CurrentValue;
        if (!options.Enabled)
        {
            // Failure results leave provider, model id and profile null and explain the cause in
            // the reason text.
            return new(false, null, null, request.Stage, "Model router is disabled.", null);
        }

        // The cap is raised to at least 1, so a configured value of 0 lets an estimate of 1 pass
        // and rejects an estimate of 2.
        if (request.EstimatedPromptTokens > Math.Max(1, options.MaxPromptTokensPerRequest))
        {
            return new(false, null, null, request.Stage, "Estimated prompt tokens exceed the configured budget.", null);
        }

        // If the configured id names no profile that also meets capabilities and budget, routing
        // falls through to registry resolution instead of failing.
        if (options.StageRoutes.TryGetValue(request.Stage, out var configuredModel) &&
            !string.IsNullOrWhiteSpace(configuredModel))
        {
            var exact = _registry.GetProfiles().FirstOrDefault(profile =>
                string.Equals(profile.ModelId, configuredModel, StringComparison.OrdinalIgnoreCase) &&
                HasCapabilities(profile, request.RequiredCapabilities) &&
                FitsBudget(profile, request.EstimatedPromptTokens));
            if (exact is not null)
            {
                return Success(request.Stage, exact);
            }
        }

        var profileForStage = _registry.Resolve(request.Stage, request.RequiredCapabilities, true);
        if (profileForStage is not null && FitsBudget(profileForStage, request.EstimatedPromptTokens))
        {
            return Success(request.Stage, profileForStage);
        }

        if (!string.IsNullOrWhiteSpace(options.FallbackStage))
        {
            var fallback = _registry.Resolve(options.FallbackStage, request.RequiredCapabilities, true);
            if (fallback is not null && FitsBudget(fallback, request.EstimatedPromptTokens))
            {
                // A fallback match is still reported under the requested stage, not the fallback
                // stage.
                return Success(request.Stage, fallback);
            }
        }

        return new(
            false,
            null,
            null,
            request.Stage,
            "No configured model satisfies the stage, capability, and budget constraints.",
            null);
    }

    private static ModelRouteResult Success(string stage, ModelProfile profile)
    {
        return new(true, profile.Provider, profile.ModelId, stage, null, profile);
    }

    /// <summary>
    /// A context limit of zero or less counts as unlimited; with a limit of 8000, an estimate of
    /// 8000 fits and 8001 does not.
    /// </summary>
    private static bool FitsBudget(ModelProfile profile, int estimatedPromptTokens)
    {
        return profile.MaxContextTokens <= 0 ||
            estimatedPromptTokens <= profile.MaxContextTokens;
    }
}
