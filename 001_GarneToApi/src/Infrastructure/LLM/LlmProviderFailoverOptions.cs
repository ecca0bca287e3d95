/*
 * Failover settings bound from the LlmProviderFailover section; the factory reads Enabled and
 * RemoteFallbackProviders.
 */
namespace GarneTo.Api.Infrastructure.LLM;

public sealed class LlmProviderFailoverOptions
{
    public const string SectionName = "LlmProviderFailover";

    public bool Enabled { get; set; } = true;
    public bool FailOverOnException { get; set; } = true;
    public bool FailOverOnIncompleteResponse { get; set; } = true;
    /// <summary>
    /// Blank, primary and policy-blocked ids are skipped.
    /// </summary>
    public string[] RemoteFallbackProviders { get; set; } = [];
}
