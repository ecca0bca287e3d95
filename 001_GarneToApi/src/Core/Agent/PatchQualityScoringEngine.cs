/*
 * Rates a generated patch from 0 to 1 and decides whether it may advance without explicit review.
 * Score builds seven risk factors, each clamped to 0..1, from the diff metrics, the intent's
 * dependency, impact and diagnostics data, and a test discovery lookup for the target file.
 * AddPenalty turns each factor into weight times risk and records a signal when the result is
 * non-trivial. The penalties are subtracted from 1, rounded to three places, mapped to a risk
 * level and compared with the auto-advance minimum.
 */
using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class PatchQualityScoringEngine : IPatchQualityScoringEngine
{
    private readonly PatchQualityOptions _options;
    private readonly ITestDiscoveryService _testDiscoveryService;
    private readonly ILogger<PatchQualityScoringEngine> _logger;

    public PatchQualityScoringEngine(
        IOptions<PatchQualityOptions> options,
        ITestDiscoveryService testDiscoveryService,
        ILogger<PatchQualityScoringEngine> logger)
    {
        _options = options.Value;
        _testDiscoveryService = testDiscoveryService;
        _logger = logger;
    }

    public PatchQualityScore Score(
        AgentIntent intent,
        DiffGenerationResult diff,
        IReadOnlyList<ModifyEdit> edits)
    {
        // Disabled scoring returns the same neutral result as the null engine and skips test
        // discovery.
        if (!_options.Enabled)
        {
            return new PatchQualityScore
            {
                Score = 1d,
                RiskLevel = "low",
                Signals = Array.Empty<PatchQualitySignal>(),
                RequiresExplicitReview = false
            };
        }

        var signals = new List<PatchQualitySignal>();
        var normalizedTargetPath = ResolveTargetPath(intent, edits);
        // The larger side of the change counts, so a pure deletion still registers.
        var changedLines = Math.Max(diff.ChangedOldLineCount, diff.ChangedNewLineCount);
        // The scope is the original block when known, else the file, and never below 1, so the
        // ratios cannot divide by zero; the file count is at least the scope count, so the file
        // ratio never exceeds the scope ratio.
        var normalizedScopeLineCount = Math.Max(1, diff.OriginalLineCount > 0 ? diff.OriginalLineCount : diff.FileLineCount);
        var normalizedFileLineCount = Math.Max(normalizedScopeLineCount, Math.Max(1, diff.FileLineCount));
        var localityRatio = (double)changedLines / normalizedScopeLineCount;
        var fileLocalityRatio = (double)changedLines / normalizedFileLineCount;

        // Risk starts at 55% of the scope and reaches 1 at 100%: 80 of 100 lines gives
        // (0.8-0.55)/0.45 ≈ 0.56. A file ratio above the threshold can raise it, scaled from 0 at
        // the threshold to 1 at the whole file, e.g. 0.5 with 0.35 gives 0.15/0.65 ≈ 0.23.
        var localityRisk = Clamp01((localityRatio - 0.55d) / 0.45d);
        if (fileLocalityRatio > _options.LargeDiffToFileRatioThreshold)
        {
            localityRisk = Math.Max(
                localityRisk,
                Clamp01((fileLocalityRatio - _options.LargeDiffToFileRatioThreshold) /
                        Math.Max(0.01, 1d - _options.LargeDiffToFileRatioThreshold)));
        }

        // A partial update counts as near worst-case locality whatever the ratios say.
        if (diff.IsPartialUpdate)
        {
            localityRisk = Math.Max(localityRisk, 0.9d);
        }

        var localityPenalty = AddPenalty(
            signals,
            name: "low_locality",
            dimensionWeight: _options.LocalityWeight,
            riskFactor: localityRisk,
            message: $"Patch touches {changedLines} lines ({localityRatio:P0} of scoped block, {fileLocalityRatio:P0} of file).");

        // Contributions add and are then clamped: a structure mismatch plus duplicated blocks
        // gives 1.15, capped to 1. The message names only the most serious cause.
        var syntacticRisk = 0d;
        if (diff.HasStructureMismatch)
        {
            syntacticRisk += 0.8d;
        }

        if (diff.HasDuplicatedBlocks)
        {
            syntacticRisk += 0.35d;
        }

        if (diff.UpdatedLineCount <= 0)
        {
            syntacticRisk += 0.30d;
        }

        syntacticRisk = Clamp01(syntacticRisk);
        var syntacticPenalty = AddPenalty(
            signals,
            name: "low_syntactic_confidence",
            dimensionWeight: _options.SyntacticConfidenceWeight,
            riskFactor: syntacticRisk,
            message: diff.HasStructureMismatch
                ? "Structure mismatch detected in updated code."
                : diff.HasDuplicatedBlocks
                    ? "Potential duplicated code blocks detected in updated section."
                    : "Syntactic confidence is lower than expected.");

        // Example: an inexact anchor at confidence 0.5 gives 0.28 + 0.2×0.9 = 0.46 before the
        // member and strategy checks; negative confidence is read as 0.
        var semanticRisk = 0d;
        if (!diff.ExactAnchorMatch)
        {
            semanticRisk += 0.28d;
        }

        if (diff.AnchorConfidence < 0.7d)
        {
            semanticRisk += (0.7d - Math.Max(0d, diff.AnchorConfidence)) * 0.9d;
        }

        // A missing target member counts against the patch only when the objective does not read
        // as broad.
        if (string.IsNullOrWhiteSpace(diff.TargetMemberName) && !LooksBroadObjective(intent.Objective))
        {
            semanticRisk += 0.2d;
        }

        if (IsBroadAnchorStrategy(diff.AnchorStrategy))
        {
            semanticRisk += 0.2d;
        }

        semanticRisk = Clamp01(semanticRisk);
        var semanticPenalty = AddPenalty(
            signals,
            name: "low_semantic_confidence",
            dimensionWeight: _options.SemanticConfidenceWeight,
            riskFactor: semanticRisk,
            message: $"Anchor strategy={diff.AnchorStrategy ?? "unknown"}, anchor confidence={diff.AnchorConfidence:0.00}.");

        // Size risk grows linearly past the line threshold and reaches 1 at double it, so with 180
        // a 270-line diff gives 0.5. The file-ratio term used for locality can raise it too, so a
        // large file share costs in both dimensions.
        var diffSizeRisk = 0d;
        if (diff.DiffLineCount > _options.LargeDiffLineThreshold)
        {
            diffSizeRisk = Math.Max(
                diffSizeRisk,
                Clamp01((double)(diff.DiffLineCount - _options.LargeDiffLineThreshold) /
                        Math.Max(1, _options.LargeDiffLineThreshold)));
        }

        if (fileLocalityRatio > _options.LargeDiffToFileRatioThreshold)
        {
            diffSizeRisk = Math.Max(
                diffSizeRisk,
                Clamp01((fileLocalityRatio - _options.LargeDiffToFileRatioThreshold) /
                        Math.Max(0.01, 1d - _options.LargeDiffToFileRatioThreshold)));
        }

        var diffSizePenalty = AddPenalty(
            signals,
            name: "large_diff",
            dimensionWeight: _options.DiffSizeAbnormalityWeight,
            riskFactor: diffSizeRisk,
            message: $"Diff size={diff.DiffLineCount} lines, changed lines={changedLines}.");

        // Dependents reach full risk at twice HighDependencyFileThreshold, so with the default 8,
        // four dependents give 0.25. A high or medium impact level sets a floor of 0.9 or 0.55,
        // and a missing level counts as low.
        var dependencyRisk = 0d;
        var impactedDependents = intent.DependencyImpact?.DependentFiles.Count ?? 0;
        if (impactedDependents > 0)
        {
            dependencyRisk = Math.Max(
                dependencyRisk,
                Clamp01((double)impactedDependents / Math.Max(1, _options.HighDependencyFileThreshold * 2)));
        }

        var impactRiskLevel = NormalizeRiskLevel(intent.ImpactAnalysis?.RiskLevel);
        if (string.Equals(impactRiskLevel, "high", StringComparison.OrdinalIgnoreCase))
        {
            dependencyRisk = Math.Max(dependencyRisk, 0.9d);
        }
        else if (string.Equals(impactRiskLevel, "medium", StringComparison.OrdinalIgnoreCase))
        {
            dependencyRisk = Math.Max(dependencyRisk, 0.55d);
        }

        var dependencyPenalty = AddPenalty(
            signals,
            name: "dependency_risk",
            dimensionWeight: _options.DependencyRiskWeight,
            riskFactor: dependencyRisk,
            message: impactedDependents > 0
                ? $"Dependency analysis identified {impactedDependents} dependent file(s)."
                : $"Impact analysis risk level is {impactRiskLevel}.");

        // Only diagnostics whose slash-normalised path matches the target, ignoring case, count
        // per file. Errors take precedence over warnings: two errors give 0.35+0.30 = 0.65, and
        // three warnings alone give 0.44. Enough errors anywhere in the workspace set a floor of
        // 0.2.
        var diagnosticsRisk = 0d;
        var diagnostics = intent.Diagnostics ?? Array.Empty<WorkspaceDiagnostic>();
        var targetDiagnostics = diagnostics
            .Where(diagnostic => string.Equals(NormalizePath(diagnostic.File), normalizedTargetPath, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var errorCount = targetDiagnostics.Count(diagnostic => string.Equals(diagnostic.Severity, "error", StringComparison.OrdinalIgnoreCase));
        var warningCount = targetDiagnostics.Count(diagnostic => string.Equals(diagnostic.Severity, "warning", StringComparison.OrdinalIgnoreCase));
        if (errorCount > 0)
        {
            diagnosticsRisk = Math.Max(diagnosticsRisk, Clamp01(0.35d + (errorCount * 0.15d)));
        }
        else if (warningCount > 0)
        {
            diagnosticsRisk = Math.Max(diagnosticsRisk, Clamp01(0.2d + (warningCount * 0.08d)));
        }

        var workspaceErrors = diagnostics.Count(diagnostic => string.Equals(diagnostic.Severity, "error", StringComparison.OrdinalIgnoreCase));
        if (workspaceErrors >= _options.HighDiagnosticCountThreshold)
        {
            diagnosticsRisk = Math.Max(diagnosticsRisk, 0.2d);
        }

        var diagnosticsPenalty = AddPenalty(
            signals,
            name: "diagnostics_impact",
            dimensionWeight: _options.DiagnosticsImpactWeight,
            riskFactor: diagnosticsRisk,
            message: errorCount > 0 || warningCount > 0
                ? $"Workspace diagnostics include {errorCount} error(s) and {warningCount} warning(s) in target file."
                : $"Workspace currently has {workspaceErrors} error diagnostic(s); regression risk is elevated.");

        // Discovery runs only when a target path resolved. Impacted tests reach full risk at twice
        // the threshold, with a floor of 0.8 once the threshold is reached: 6 tests give 0.25 and
        // 12 give 0.8. A failed lookup is logged at debug level and scored as 0.25 instead of
        // aborting scoring.
        var testImpactRisk = 0d;
        if (!string.IsNullOrWhiteSpace(normalizedTargetPath))
        {
            try
            {
                var impact = _testDiscoveryService.Discover([normalizedTargetPath]);
                var impactedCount = impact.ImpactedTests.Count;
                if (impactedCount > 0)
                {
                    testImpactRisk = Clamp01((double)impactedCount / Math.Max(1, _options.HighImpactedTestsThreshold * 2));
                    if (impactedCount >= _options.HighImpactedTestsThreshold)
                    {
                        testImpactRisk = Math.Max(testImpactRisk, 0.8d);
                    }
                }
            }
            catch (Exception ex)
            {
                testImpactRisk = Math.Max(testImpactRisk, 0.25d);
                _logger.LogDebug(
                    ex,
                    "Patch quality test impact discovery failed for {TargetPath}.",
                    normalizedTargetPath);
            }
        }

        var testImpactPenalty = AddPenalty(
            signals,
            name: "test_impact_risk",
            dimensionWeight: _options.TestImpactRiskWeight,
            riskFactor: testImpactRisk,
            message: "Change affects multiple likely test targets.");

        // Example with default weights: locality risk 0.56 and semantic risk 0.46 cost 0.16×0.56 +
        // 0.18×0.46 ≈ 0.17, leaving 0.828, which is low risk and above the 0.68 minimum.
        var totalPenalty = localityPenalty + syntacticPenalty + semanticPenalty + diffSizePenalty + dependencyPenalty + diagnosticsPenalty + testImpactPenalty;
        var boundedScore = Math.Round(Clamp01(1d - totalPenalty), 3);

        var riskLevel = ResolveRiskLevel(boundedScore);
        var minimumAutoAdvance = Clamp01(_options.MinimumScoreForAutoAdvance);
        var requiresReview = boundedScore < minimumAutoAdvance;
        // The review signal's weight is the shortfall below the minimum, so it sorts among the
        // penalties by how far the score fell short.
        if (requiresReview)
        {
            signals.Add(new PatchQualitySignal
            {
                Name = "review_required",
                Weight = Math.Round(Math.Min(1d, minimumAutoAdvance - boundedScore), 3),
                Message = $"Patch quality score {boundedScore:0.000} is below auto-advance threshold {minimumAutoAdvance:0.000}."
            });
        }

        // Heaviest signals come first, and equal weights fall back to name order so the output
        // order is stable.
        return new PatchQualityScore
        {
            Score = boundedScore,
            RiskLevel = riskLevel,
            Signals = signals
                .OrderByDescending(signal => signal.Weight)
                .ThenBy(signal => signal.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            RequiresExplicitReview = requiresReview
        };
    }

    /// <summary>
    /// Returns the unrounded product of the clamped weight and risk, so the total stays exact while
    /// the signal shows three decimals. Penalties of 0.0001 or less add no signal and count as 0.
    /// </summary>
    private static double AddPenalty(
        ICollection<PatchQualitySignal> signals,
        string name,
        double dimensionWeight,
        double riskFactor,
        string message)
    {
        var normalizedWeight = Clamp01(dimensionWeight);
        var normalizedRisk = Clamp01(riskFactor);
        var penalty = normalizedWeight * normalizedRisk;
        if (penalty <= 0.0001d)
        {
            return 0d;
        }

        signals.Add(new PatchQualitySignal
        {
            Name = name,
            Weight = Math.Round(penalty, 3),
            Message = message
        });

        return penalty;
    }

    /// <summary>
    /// Tries the intent's target first, then the first edit with a path, then the first relevant
    /// section with one. The result uses forward slashes and is empty when nothing is found.
    /// </summary>
    private static string ResolveTargetPath(AgentIntent intent, IReadOnlyList<ModifyEdit> edits)
    {
        if (!string.IsNullOrWhiteSpace(intent.TargetPath))
        {
            return NormalizePath(intent.TargetPath);
        }

        var editTarget = edits?.Select(edit => edit.TargetPath).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        if (!string.IsNullOrWhiteSpace(editTarget))
        {
            return NormalizePath(editTarget);
        }

        var sectionPath = intent.RelevantSections.Select(section => section.Path).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        return NormalizePath(sectionPath);
    }

    /// <summary>
    /// These are plain substring checks, so "across" anywhere in the text marks the objective as
    /// broad.
    /// </summary>
    private static bool LooksBroadObjective(string objective)
    {
        if (string.IsNullOrWhiteSpace(objective))
        {
            return false;
        }

        return objective.Contains("all methods", StringComparison.OrdinalIgnoreCase)
               || objective.Contains("all controllers", StringComparison.OrdinalIgnoreCase)
               || objective.Contains("all files", StringComparison.OrdinalIgnoreCase)
               || objective.Contains("across", StringComparison.OrdinalIgnoreCase)
               || objective.Contains("repository", StringComparison.OrdinalIgnoreCase)
               || objective.Contains("repo-wide", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsBroadAnchorStrategy(string anchorStrategy)
    {
        if (string.IsNullOrWhiteSpace(anchorStrategy))
        {
            return false;
        }

        return anchorStrategy.Contains("whole-file", StringComparison.OrdinalIgnoreCase)
               || anchorStrategy.Contains("file-scope", StringComparison.OrdinalIgnoreCase)
               || anchorStrategy.Contains("multi-member", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A medium threshold configured below the high one is raised to match, so the bands never
    /// invert; with defaults, a score from 0.45 up to but not including 0.72 is medium.
    /// </summary>
    private string ResolveRiskLevel(double score)
    {
        var highThreshold = Clamp01(_options.HighRiskThreshold);
        var mediumThreshold = Clamp01(_options.MediumRiskThreshold);
        if (mediumThreshold < highThreshold)
        {
            mediumThreshold = highThreshold;
        }

        if (score < highThreshold)
        {
            return "high";
        }

        if (score < mediumThreshold)
        {
            return "medium";
        }

        return "low";
    }

    private static string NormalizePath(string path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Replace('\\', '/').Trim();
    }

    private static string NormalizeRiskLevel(string riskLevel)
    {
        return string.IsNullOrWhiteSpace(riskLevel)
            ? "low"
            : riskLevel.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// NaN and infinities map to 0, so a non-finite weight or risk adds no penalty.
    /// </summary>
    private static double Clamp01(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0d;
        }

        return Math.Min(1d, Math.Max(0d, value));
    }
}
