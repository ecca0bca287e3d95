namespace GarneTo.Api.Infrastructure.LLM.Cloud;

/// <summary>
/// Owner-side configuration for the hosted model gateway.
/// </summary>
public sealed class CloudGatewayOptions
{
    /// <summary>
    /// Configuration section these options bind from.
    /// </summary>
    public const string SectionName = "CloudGateway";

    /// <summary>
    /// Activates the Worker-mode cloud owner.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Base URL for the hosted gateway.
    /// </summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// Base URL of the account authority that answers /account/session for the account gate;
    /// the gateway's BaseUrl when not set.
    /// </summary>
    public string AuthorityBaseUrl
    {
        get => string.IsNullOrWhiteSpace(_authorityBaseUrl) ? BaseUrl : _authorityBaseUrl;
        set => _authorityBaseUrl = value;
    }

    private string? _authorityBaseUrl;

    /// <summary>
    /// Per-request timeout for gateway calls, in seconds; defaults to five minutes.
    /// </summary>
    public int RequestTimeoutSeconds { get; set; } = 300;

    public bool ForceManaged { get; set; }
}
