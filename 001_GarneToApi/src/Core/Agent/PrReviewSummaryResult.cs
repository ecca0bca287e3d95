/*
 * Output of Generate: three review sections. Each defaults to a new empty instance when it is not
 * set.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class PrReviewSummaryResult
{
    public AgentPrSummary PrSummary { get; init; } = new();

    public AgentReviewerSummary ReviewerSummary { get; init; } = new();

    public AgentReviewModeOutput ReviewModeOutput { get; init; } = new();
}
