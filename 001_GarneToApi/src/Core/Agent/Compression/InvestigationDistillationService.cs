/*
 * Turns an investigation's evidence, hypotheses and coverage data into a DistilledKnowledgeState
 * using fixed thresholds, so apart from logging the same input always gives the same result.
 * Distill sorts evidence into validated findings or open questions and hypotheses into rejected
 * records or more open questions. It then builds a coverage frontier, derives recommendations from
 * the sizes of those lists, computes confidence and scope figures and writes a one-line working
 * summary. BuildWorkingSummary rebuilds that summary from an existing state. Scope coverage is
 * handled as a 0–1 fraction internally but stored as a 0–100 percentage.
 */
using Microsoft.Extensions.Logging;

namespace GarneTo.Api.Core.Agent.Compression;

// Deterministically synthesizes the Investigation Knowledge State from evidence.
public sealed class InvestigationDistillationService : IInvestigationDistillationService
{
    private readonly ILogger<InvestigationDistillationService> _logger;

    public InvestigationDistillationService(ILogger<InvestigationDistillationService> logger)
    {
        _logger = logger;
    }

    public DistilledKnowledgeState Distill(InvestigationDistillationInput input)
    {
        var validatedFindings = new List<ValidatedFindingRecord>();
        var openQuestions = new List<OpenQuestionRecord>();
        var rejectedHypotheses = new List<RejectedHypothesisRecord>();
        var recommendations = new List<RecommendedActionRecord>();
        var coverageFrontier = new List<CoverageFrontierRecord>();

        // The running sum and count cover validated findings only; they become the evidence
        // confidence average further down.
        double totalConfidence = 0;
        int countConfidence = 0;

        // 1. Distill findings
        foreach (var evidence in input.Evidence)
        {
            // A finding must be both verified and at least 0.5 confident. Verified evidence at
            // 0.4, or unverified evidence at 0.7, matches neither branch and is dropped.
            if (evidence.IsVerified && evidence.Confidence >= 0.5)
            {
                validatedFindings.Add(new ValidatedFindingRecord
                {
                    File = evidence.File,
                    Finding = evidence.Finding,
                    Confidence = evidence.Confidence,
                    Category = evidence.Category,
                    StartLine = evidence.StartLine,
                    EndLine = evidence.EndLine,
                    IsVerified = evidence.IsVerified,
                    VerificationNote = evidence.VerificationNote
                });
                totalConfidence += evidence.Confidence;
                countConfidence++;
            }
            else if (!evidence.IsVerified && evidence.Confidence < 0.5 && !string.IsNullOrWhiteSpace(evidence.Finding))
            {
                // This branch applies only to unverified, sub-0.5 evidence that has non-blank
                // finding text. P0 renders 0.3 as roughly "30%".
                openQuestions.Add(new OpenQuestionRecord
                {
                    Question = $"Is the finding '{evidence.Finding}' in {evidence.File} valid?",
                    Context = $"Low-confidence ({evidence.Confidence:P0}) unverified finding. Category: {evidence.Category ?? "unknown"}.",
                    SuggestedApproach = $"Re-examine {evidence.File} around line {evidence.StartLine} to verify."
                });
            }
        }

        // 2. Distill hypotheses
        foreach (var hyp in input.Hypotheses)
        {
            // Rejected hypotheses are kept at any confidence. Proposed ones become open questions
            // only below 0.4, and all other hypotheses are skipped.
            if (hyp.Status == InvestigationHypothesisStatus.Rejected)
            {
                rejectedHypotheses.Add(new RejectedHypothesisRecord
                {
                    Statement = hyp.Statement,
                    RejectionReason = $"Hypothesis was rejected after investigation. Confidence was {hyp.Confidence:P0}.",
                    EvidenceFiles = hyp.EvidenceFiles
                });
            }
            else if (hyp.Status == InvestigationHypothesisStatus.Proposed && hyp.Confidence < 0.4)
            {
                // If EvidenceFiles is empty, the approach text ends with nothing after the colon.
                openQuestions.Add(new OpenQuestionRecord
                {
                    Question = hyp.Statement,
                    Context = $"Proposed hypothesis with low confidence ({hyp.Confidence:P0}). Requires further investigation.",
                    SuggestedApproach = $"Examine evidence files: {string.Join(", ", hyp.EvidenceFiles)}"
                });
            }
        }

        // 3. Distill Coverage Frontier from area coverage entries
        // Populate CoverageFrontier from unexplored/partial InvestigationAreaCoverage entries
        if (input.AreaCoverageEntries is not null && input.AreaCoverageEntries.Count > 0)
        {
            // When structured entries exist, the flat UnresolvedCoverageAreas list plays no part
            // in the frontier, though the scope calculation below still uses it.
            foreach (var entry in input.AreaCoverageEntries)
            {
                // Covered, Deferred and NotApplicable entries are left out here; those same three
                // statuses count as covered in the confidence blend.
                if (entry.Status == RepositoryAwareness.InvestigationAreaCoverageStatus.Unstarted ||
                    entry.Status == RepositoryAwareness.InvestigationAreaCoverageStatus.Partial)
                {
                    // When BlockingReason is null, a generic prerequisite text is used instead.
                    coverageFrontier.Add(new CoverageFrontierRecord
                    {
                        Area = entry.AreaKey,
                        Status = entry.Status == RepositoryAwareness.InvestigationAreaCoverageStatus.Unstarted ? "unexplored" : "partial",
                        Prerequisites = entry.BlockingReason ?? "Requires targeted investigation of this architecture area."
                    });
                }
            }
        }
        else
        {
            // Fallback: use flat UnresolvedCoverageAreas list
            foreach (var area in input.UnresolvedCoverageAreas)
            {
                coverageFrontier.Add(new CoverageFrontierRecord
                {
                    Area = area,
                    Status = "unexplored",
                    Prerequisites = null
                });
            }
        }

        // Also add the frontier summary as a partial frontier item
        if (!string.IsNullOrWhiteSpace(input.FrontierSummary))
        {
            // This is added in both branches, so a non-blank FrontierSummary alone makes the
            // frontier non-empty and triggers the frontier recommendation.
            coverageFrontier.Add(new CoverageFrontierRecord
            {
                Area = input.FrontierSummary,
                Status = "partial",
                Prerequisites = "Continue investigation with current scope."
            });
        }

        // 4. Recommended Actions
        if (validatedFindings.Count > 0)
        {
            // At most three recommendations are produced, always in this order: apply findings
            // (high), then open questions, then frontier (both medium).
            recommendations.Add(new RecommendedActionRecord
            {
                Action = "Apply validated findings to the target artifact.",
                Priority = "high",
                Rationale = $"{validatedFindings.Count} validated findings are ready to be applied."
            });
        }
        if (openQuestions.Count > 0)
        {
            recommendations.Add(new RecommendedActionRecord
            {
                Action = $"Investigate {openQuestions.Count} open questions before finalizing.",
                Priority = "medium",
                Rationale = "Resolving open questions will increase overall confidence."
            });
        }
        if (coverageFrontier.Count > 0)
        {
            recommendations.Add(new RecommendedActionRecord
            {
                Action = "Explore unresolved coverage areas in the frontier.",
                Priority = "medium",
                Rationale = $"{coverageFrontier.Count} areas remain partially or fully unexplored."
            });
        }

        // Derive coverage metrics
        double overallConfidence;
        if (input.AreaCoverageEntries is not null && input.AreaCoverageEntries.Count > 0)
        {
            int totalAreas = input.AreaCoverageEntries.Count;
            // Example: evidence average 0.8 with 3 of 4 areas covered gives 0.8×0.6 + 0.75×0.4 =
            // 0.78.
            int coveredAreas = input.AreaCoverageEntries.Count(e =>
                e.Status == RepositoryAwareness.InvestigationAreaCoverageStatus.Covered ||
                e.Status == RepositoryAwareness.InvestigationAreaCoverageStatus.Deferred ||
                e.Status == RepositoryAwareness.InvestigationAreaCoverageStatus.NotApplicable);
            double coverageFraction = totalAreas > 0 ? (double)coveredAreas / totalAreas : 0.0;
            // Weighted blend: 60% evidence confidence, 40% area coverage
            double evidenceConfidence = countConfidence > 0 ? totalConfidence / countConfidence : 0.0;
            overallConfidence = (evidenceConfidence * 0.6) + (coverageFraction * 0.4);
        }
        else
        {
            // Without area entries the result is the plain evidence average, and 0 when no finding
            // was validated.
            overallConfidence = countConfidence > 0 ? totalConfidence / countConfidence : 0.0;
        }
        // Scope is visited / (visited + unresolved); for example, 6 visited and 2 unresolved give
        // 0.75, stored below as 75.
        int totalScope = input.VisitedPaths.Count + input.UnresolvedCoverageAreas.Count;
        double scopeCoveragePercent = totalScope > 0 ? (double)input.VisitedPaths.Count / totalScope : 0.0;

        // The fraction is passed rather than the percentage, because P0 formatting itself
        // multiplies by 100.
        var workingSummary = BuildWorkingSummaryFromParts(
            validatedFindings.Count,
            rejectedHypotheses.Count,
            openQuestions.Count,
            recommendations.Count,
            overallConfidence,
            scopeCoveragePercent,
            input.CoveredArchitectureAreas,
            input.RepositoryPlanSummary);

        // OverallConfidence stays on a 0–1 scale, while ScopeCoveragePercent is scaled to 0–100.
        var distilled = new DistilledKnowledgeState
        {
            SourceTaskId = input.TaskId,
            SourceSessionId = input.SessionId,
            ValidatedFindings = validatedFindings.ToArray(),
            RejectedHypotheses = rejectedHypotheses.ToArray(),
            OpenQuestions = openQuestions.ToArray(),
            RecommendedNextActions = recommendations.ToArray(),
            CoverageFrontier = coverageFrontier.ToArray(),
            OverallConfidence = overallConfidence,
            ScopeCoveragePercent = scopeCoveragePercent * 100.0,
            WorkingSummary = workingSummary
        };

        _logger.LogInformation(
            "Distillation complete. taskId={TaskId} findings={FindingCount} rejected={RejectedCount} openQuestions={QuestionCount} recommendations={RecCount} confidence={Confidence:P0} coverage={Coverage:P0} coveredAreas={CoveredAreas} planSummary={PlanSummary}",
            input.TaskId, validatedFindings.Count, rejectedHypotheses.Count, openQuestions.Count, recommendations.Count, overallConfidence, scopeCoveragePercent,
            input.CoveredArchitectureAreas.Count, input.RepositoryPlanSummary ?? "none");

        return distilled;
    }

    /// <summary>
    /// Divides by 100 to undo the percentage scaling. No architecture areas or plan summary are
    /// passed, so those parts drop out of the rebuilt text.
    /// </summary>
    public string BuildWorkingSummary(DistilledKnowledgeState state)
    {
        return BuildWorkingSummaryFromParts(
            state.ValidatedFindings.Count,
            state.RejectedHypotheses.Count,
            state.OpenQuestions.Count,
            state.RecommendedNextActions.Count,
            state.OverallConfidence,
            state.ScopeCoveragePercent / 100.0);
    }

    private static string BuildWorkingSummaryFromParts(
        int findingCount,
        int rejectedCount,
        int openQuestionCount,
        int recommendationCount,
        double confidence,
        double coverage,
        IReadOnlyList<string>? coveredArchitectureAreas = null,
        string? repositoryPlanSummary = null)
    {
        // Each count adds a part only when it is non-zero, so a state that is empty apart from its
        // figures falls back to "No findings distilled".
        var parts = new List<string>();
        if (findingCount > 0) parts.Add($"{findingCount} validated finding(s)");
        if (rejectedCount > 0) parts.Add($"{rejectedCount} rejected hypothesis(es)");
        if (openQuestionCount > 0) parts.Add($"{openQuestionCount} open question(s)");
        if (recommendationCount > 0) parts.Add($"{recommendationCount} recommendation(s)");

        // Include architecture coverage in summary when available
        if (coveredArchitectureAreas is not null && coveredArchitectureAreas.Count > 0)
            parts.Add($"{coveredArchitectureAreas.Count} architecture area(s) covered: {string.Join(", ", coveredArchitectureAreas)}");

        if (!string.IsNullOrWhiteSpace(repositoryPlanSummary))
            parts.Add($"plan: {repositoryPlanSummary}");

        string summary = parts.Count > 0 ? string.Join(", ", parts) : "No findings distilled";
        // Example: "2 validated finding(s), 1 recommendation(s). Confidence: 78%, Coverage: 75%."
        // The exact percent spacing depends on the current culture.
        return $"{summary}. Confidence: {confidence:P0}, Coverage: {coverage:P0}.";
    }
}
