/*
 * Tunes the patch scorer from the "PatchQuality" section. It sets the auto-advance minimum, the
 * risk-level bands, the limits that size, dependency, diagnostic and test signals are scaled
 * against, and one weight per scoring dimension.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class PatchQualityOptions
{
    public const string SectionName = "PatchQuality";

    public bool Enabled { get; set; } = true;
    public double MinimumScoreForAutoAdvance { get; set; } = 0.68d;
    public double MediumRiskThreshold { get; set; } = 0.72d;
    /// <summary>
    /// Scores below this are high risk and scores below MediumRiskThreshold are medium, so this
    /// value should stay the lower of the two.
    /// </summary>
    public double HighRiskThreshold { get; set; } = 0.45d;
    public int LargeDiffLineThreshold { get; set; } = 180;
    public double LargeDiffToFileRatioThreshold { get; set; } = 0.35d;
    public int HighDependencyFileThreshold { get; set; } = 8;
    public int HighDiagnosticCountThreshold { get; set; } = 3;
    public int HighImpactedTestsThreshold { get; set; } = 12;

    /// <summary>
    /// The seven default weights sum to 1.0, so full risk on every dimension drives the score to 0.
    /// </summary>
    public double LocalityWeight { get; set; } = 0.16d;
    public double SyntacticConfidenceWeight { get; set; } = 0.20d;
    public double SemanticConfidenceWeight { get; set; } = 0.18d;
    public double DiffSizeAbnormalityWeight { get; set; } = 0.16d;
    public double DependencyRiskWeight { get; set; } = 0.12d;
    public double DiagnosticsImpactWeight { get; set; } = 0.09d;
    public double TestImpactRiskWeight { get; set; } = 0.09d;
}
