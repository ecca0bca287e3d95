/*
 * Carries one approval outcome, its source, optional feedback and grant scope.
 */
namespace GarneTo.Api.Core.Agent.Approval;

public sealed record ActionDecision(
    bool Approved,
    ActionDecisionSource Source,
    string? Feedback,
    string Grant = "once")
{
    public IReadOnlyList<string> ExcludedPromotionIds { get; init; } = [];
}
