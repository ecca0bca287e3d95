/*
 * Runs a comparative analysis request asynchronously and returns the analysis response.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface IComparativeAnalysisService
{
    Task<ComparativeAnalysisResponse> AnalyzeAsync(
        ComparativeAnalysisRequest request,
        CancellationToken cancellationToken = default);
}
