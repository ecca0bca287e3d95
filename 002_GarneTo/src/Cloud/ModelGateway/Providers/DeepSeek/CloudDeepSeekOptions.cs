/*
 * Holds settings for calls to the DeepSeek API, with defaults for the model, sampling, completion
 * token limit and timeout. A nested thinking object turns a reasoning level into a thinking value,
 * or null when thinking is off or the level has no usable entry.
 */
using Microsoft.Extensions.Options;
using System.Collections.Generic;

namespace GarneTo.Cloud.ModelGateway.Providers.DeepSeek
{

    public sealed class CloudDeepSeekOptions
    {
        public const string SectionName = "CloudDeepSeek";
        public const string FallbackDefaultModel = "deepseek-flash";

        public string ApiKey { get; set; } = string.Empty;

        public string BaseUrl { get; set; } = "https://api.deepseek.com/v1";
        public string DefaultModel { get; set; } = FallbackDefaultModel;
        public double DefaultTemperature { get; set; } = 0.1;
        public int DefaultMaxCompletionTokens { get; set; } = 16000;
        public double DefaultTopP { get; set; } = 0.95;
        public int RequestTimeoutSeconds { get; set; } = 300;
        public CloudDeepSeekThinkingOptions ThinkingParameter { get; set; } = new CloudDeepSeekThinkingOptions();
    }
    public sealed class CloudDeepSeekThinkingOptions
    {
        public bool Enabled { get; set; } = false;
        public object ResolveThinkingObject(CloudReasoningLevel level)
        {
            // The level is matched by its ToString name, so enum names must match the keys,
            // ignoring case; a blank entry also yields null.
            if (!Enabled || !LevelEffort.TryGetValue(level.ToString(), out var effort) ||
                string.IsNullOrWhiteSpace(effort))
            {
                return null;
            }

            // Example: Medium maps to "low", giving type enabled with effort low, while None gives
            // only type disabled.
            return string.Equals(effort, "disabled", System.StringComparison.OrdinalIgnoreCase)
                ? new { type = "disabled" }
                : new { type = "enabled", effort = effort.Trim().ToLowerInvariant() };
        }

        public Dictionary<string, string> LevelEffort { get; set; } = new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["none"] = "disabled",
            ["low"] = "low",
            ["medium"] = "low",
            ["high"] = "high",
            ["max"] = "max",
        };
    }
}
