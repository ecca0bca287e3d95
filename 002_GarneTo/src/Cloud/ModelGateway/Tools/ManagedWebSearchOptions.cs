/*
 * Holds the web search settings under the section named by SectionName; the GLM provider reads
 * Enabled, BaseUrl, ApiKey and SearchEngine, and uses DefaultSearchEngine when SearchEngine is
 * blank.
 */
namespace GarneTo.Cloud.ModelGateway.Tools;

/// <summary>
/// Gateway-managed web search settings.
/// </summary>
public sealed class ManagedWebSearchOptions
{
    public const string SectionName = "ManagedWebSearch";
    public const string DefaultSearchEngine = "search_pro_bing";

    public bool Enabled { get; set; }
    public string Provider { get; set; } = "glm";
    public string SearchEngine { get; set; } = DefaultSearchEngine;
    public string BaseUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
}
