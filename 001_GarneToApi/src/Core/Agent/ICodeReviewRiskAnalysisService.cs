/*
 * Analyzes a code review request into a code review summary.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface ICodeReviewRiskAnalysisService
{
    CodeReviewSummary Analyze(CodeReviewRequest request);
}
