using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Media;

/// <summary>
/// The <c>ImageGeneration</c> section: whether the generate_image tool is offered, what one image
/// costs, and each access tier's monthly spending cap.
/// </summary>
public sealed class ImageGenerationOptions
{
    /// <summary>The cap every listed tier gets when the section names no cap at all.</summary>
    public const int DefaultMonthlyBudgetCents = 500;

    public bool Enabled { get; set; } = true;

    public int CostPerImageCents { get; set; } = 4;

    /// <summary>A tier that is not listed has no cap.</summary>
    public List<ImageGenerationTierOptions> Tiers { get; set; } = new();
}

public sealed class ImageGenerationTierOptions
{
    public AccessTier Tier { get; set; }

    /// <summary>Null means no cap for this tier.</summary>
    public int? MonthlyBudgetCents { get; set; }
}
