/*
 * Holds edit-scope limits, defaulting to 20 changed lines and a 0.85 full-rewrite threshold.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class EditScopeValidationOptions
{
    public const string SectionName = "EditScopeValidation";

    public int MaxChangedLines { get; set; } = 20;

    public double FullFileRewriteThreshold { get; set; } = 0.85;
}
