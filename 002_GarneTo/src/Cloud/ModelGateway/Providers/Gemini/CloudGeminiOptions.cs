namespace GarneTo.Cloud.ModelGateway.Providers.Gemini;

/// <summary>
/// Cloud-owned options for the Google Gemini Developer API provider. Binds to the
/// "CloudGemini" section.
/// </summary>
public sealed class CloudGeminiOptions
{
    public const string SectionName = "CloudGemini";

    public string ApiKey { get; set; } = string.Empty;

    public string BaseUrl { get; set; } = "https://generativelanguage.googleapis.com";

    public string DefaultModel { get; set; } = "gemini-flash";

    /// <summary>
    /// Maps the stable cloud model ids onto the concrete API model ids.
    /// </summary>
    public Dictionary<string, string> ModelAliases { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gemini-flash"] = "gemini-flash-latest",
        ["gemini-flash-lite"] = "gemini-flash-lite-latest",
    };

    public int RequestTimeoutSeconds { get; set; } = 120;

    public int MaxOutputTokens { get; set; } = 16000;

    public double Temperature { get; set; } = 0.2;

    public double TopP { get; set; } = 0.95;

    /// <summary>
    /// Gemini thinkingBudget (tokens of internal reasoning) per CloudReasoningLevel.
    /// Keys use the enum name, matched case-insensitively.
    /// </summary>
    public Dictionary<string, int> ThinkingBudget { get; set; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["None"] = 0,
        ["Low"] = 512,
        ["Medium"] = 1024,
        ["High"] = 4096,
        ["Max"] = 8192,
    };

    public int ResolveThinkingBudget(CloudReasoningLevel level)
    {
        // Looks up the enum name, so a level absent from the map gives budget 0, the same as None;
        // for example Medium gives 1024.
        return ThinkingBudget.TryGetValue(level.ToString(), out var budget) ? budget : 0;
    }
}
