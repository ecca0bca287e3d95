using System.ComponentModel.DataAnnotations;

namespace GarneTo.Api.Infrastructure.Observability;

/// <summary>
/// Bound from the "Observability" section and validated on start.
/// </summary>
public sealed class ObservabilityOptions
{
    public const string SectionName = "Observability";

    /// <summary>
    /// Off by default: model output is traced as a hash. On, it is traced redacted and truncated.
    /// </summary>
    public bool RawSensitivePayloadLoggingEnabled { get; set; }

    /// <summary>How many events the in-process buffer keeps before it drops new ones.</summary>
    [Range(1, 1_000_000)]
    public int EventBufferCapacity { get; set; } = 10_000;
}
