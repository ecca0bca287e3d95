/*
 * Options for the "ModelRouter" configuration section that map stages to routes and thinking
 * levels. ResolveThinkingLevel picks a stage's thinking level or falls back to the default.
 */
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Models;

public sealed class ModelRouterOptions
{
    public const string SectionName = "ModelRouter";
    public bool Enabled { get; init; } = true;
    public string? FallbackStage { get; init; } = null;
    public Dictionary<string, string> StageRoutes { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public int MaxPromptTokensPerRequest { get; init; } = 200_000;
    public string? DefaultThinkingLevel { get; init; } = null;
    public Dictionary<string, string> StageThinkingLevels { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The stage lookup ignores case and is skipped when the stage is blank. A configured stage
    /// level wins; otherwise DefaultThinkingLevel is parsed. Both calls pass Medium as the
    /// fallback.
    /// </summary>
    public ThinkingLevel ResolveThinkingLevel(string stage)
    {
        if (!string.IsNullOrWhiteSpace(stage)
            && StageThinkingLevels.TryGetValue(stage, out var stageLevel))
        {
            return ThinkingLevelParser.Parse(stageLevel, ThinkingLevel.Medium);
        }
        return ThinkingLevelParser.Parse(DefaultThinkingLevel, ThinkingLevel.Medium);
    }
}
