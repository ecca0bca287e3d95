/*
 * Turns a ThinkingLevel into the anonymous thinking object for a DeepSeek request by looking up
 * the enum's name in a case-insensitive, configurable level-to-effort table.
 */
using System.Text.Json.Serialization;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

public sealed class DeepSeekThinkingParameterOptions
{
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// For example, ThinkingLevel Medium looks up "medium", gets "low", and yields type "enabled"
    /// with reasoning_effort "low".
    /// </summary>
    public Dictionary<string, string> LevelEffort { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["none"] = "disabled",
        ["low"] = "low",
        ["medium"] = "low",
        ["high"] = "high",
        ["max"] = "max",
    };

    public object? ResolveThinkingObject(ThinkingLevel level)
    {
        // Returns null when the feature is off, the level name has no entry, or the entry is
        // blank.
        if (!Enabled || !LevelEffort.TryGetValue(level.ToString(), out var effort) || string.IsNullOrWhiteSpace(effort))
        {
            return null;
        }

        return string.Equals(effort, "disabled", StringComparison.OrdinalIgnoreCase)
            ? new
            {
                type = "disabled"
            }
            : new
            {
                type = "enabled",
                reasoning_effort = effort.Trim().ToLowerInvariant(),
            };
    }
}
