/*
 * Translates a runtime stage name into a capability name, folding several stages onto one
 * capability and falling back to fast_chat for any blank or unknown stage.
 */
namespace GarneTo.Contracts.Cloud;

public static class StageCapabilityMap
{
    /// <summary>
    /// Keys compare ordinally ignoring case, so "Code_Review" and "code_review" both yield
    /// "review".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Map =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Local runtime stage names
            ["chat"] = "fast_chat",
            ["intent_classification"] = "intent_classification",
            ["requirement_cleanup"] = "fast_chat",
            ["template_selection"] = "planning",
            ["planning"] = "planning",
            ["architecture"] = "planning",
            ["scan"] = "investigation",
            ["repository_scan"] = "investigation",
            ["targeted_investigation"] = "investigation",
            ["deep_investigation"] = "investigation",
            ["code_generation"] = "code_generation",
            ["patch_generation"] = "patch_generation",
            ["build_repair"] = "code_repair",
            ["failure_diagnosis"] = "review",
            ["code_review"] = "review",
            ["review"] = "review",
            ["security_review"] = "review",
            ["final_summary"] = "summary",
            ["summary"] = "summary",
            ["json_repair"] = "json_repair",
            ["vision"] = "vision",
            ["screenshot_analysis"] = "vision"
        };

    /// <summary>
    /// Example: "scan" and "deep_investigation" both return "investigation", while "deploy" is not
    /// a key and returns "fast_chat".
    /// </summary>
    public static string ForStage(string? stage)
    {
        // Null, empty or whitespace-only input skips the lookup, since TryGetValue throws on a
        // null key.
        if (string.IsNullOrWhiteSpace(stage))
        {
            return "fast_chat";
        }

        return Map.TryGetValue(stage, out var capability) ? capability : "fast_chat";
    }
}
