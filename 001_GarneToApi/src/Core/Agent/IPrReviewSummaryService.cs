/*
 * Generates a PrReviewSummaryResult from a PrReviewSummaryRequest synchronously.
 */
namespace GarneTo.Api.Core.Agent;

public interface IPrReviewSummaryService
{
    PrReviewSummaryResult Generate(PrReviewSummaryRequest request);
}
