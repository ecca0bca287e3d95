/*
 * Holds provider settings bound from the "OpenAiCompatible" section. Each entry supplies an
 * endpoint, key, default model, aliases, headers, timeouts and sampling values.
 */
namespace GarneTo.Api.Infrastructure.LLM;

public sealed class OpenAiCompatibleOptions
{
    public const string SectionName = "OpenAiCompatible";

    public List<OpenAiCompatibleProviderConfig> Providers { get; set; } = [];
}

public sealed class OpenAiCompatibleProviderConfig
{
    public string ProviderId { get; set; } = string.Empty;

    public string BaseUrl { get; set; } = string.Empty;

    public string ApiKey { get; set; } = string.Empty;

    public string DefaultModel { get; set; } = string.Empty;

    /// <summary>
    /// Keys are compared case-insensitively, so alias lookups ignore case.
    /// </summary>
    public Dictionary<string, string> ModelAliases { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> CustomHeaders { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The timeouts are in seconds.
    /// </summary>
    public int RequestTimeoutSeconds { get; set; } = 120;

    public int StreamFallbackTimeoutSeconds { get; set; } = 90;

    public int MaxCompletionTokens { get; set; } = 16_000;

    public double Temperature { get; set; } = 0.2;

    public double TopP { get; set; } = 0.95;

    public bool SupportsVision { get; set; }
}
