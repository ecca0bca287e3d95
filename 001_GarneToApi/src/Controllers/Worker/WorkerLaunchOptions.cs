using System.ComponentModel.DataAnnotations;

namespace GarneTo.Api.Controllers.Worker;

/// <summary>Configuration-bound worker launch secret.</summary>
public sealed class WorkerLaunchOptions
{
    /// <summary>Configuration section name.</summary>
    public const string SectionName = "WorkerLaunch";
    /// <summary>HTTP header used by worker clients to present the secret.</summary>
    public const string SecretHeader = "X-GarneTo-Worker-Secret";

    /// <summary>Secret value, at least 32 characters long.</summary>
    [Required, MinLength(32)]
    public string Secret { get; init; } = string.Empty;
}
