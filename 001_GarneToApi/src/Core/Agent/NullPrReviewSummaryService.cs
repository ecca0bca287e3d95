/*
 * No-op IPrReviewSummaryService shared through Instance. Generate ignores the request and returns
 * a result whose three sections are default-constructed.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class NullPrReviewSummaryService : IPrReviewSummaryService
{
    public static readonly NullPrReviewSummaryService Instance = new();

    private NullPrReviewSummaryService()
    {
    }

    public PrReviewSummaryResult Generate(PrReviewSummaryRequest request)
    {
        return new PrReviewSummaryResult();
    }
}
