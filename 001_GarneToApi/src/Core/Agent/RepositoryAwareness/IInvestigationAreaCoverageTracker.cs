/*
 * Tracks how far each investigation area is covered. Build turns an investigation result, an
 * optional plan and a repository snapshot into a coverage snapshot. The other two methods read
 * that snapshot to list unresolved areas and to write a frontier summary.
 */
namespace GarneTo.Api.Core.Agent.RepositoryAwareness;

public interface IInvestigationAreaCoverageTracker
{
    InvestigationAreaCoverageSnapshot Build(
        LlmInvestigationResult result,
        InvestigationPlanState? plan,
        RepositoryInvestigationSnapshot snapshot);

    IReadOnlyList<string> GetUnresolvedAreas(InvestigationAreaCoverageSnapshot coverage, InvestigationPlanState? plan);

    string BuildFrontierSummary(InvestigationAreaCoverageSnapshot coverage, InvestigationPlanState? plan);
}

public enum InvestigationAreaCoverageStatus
{
    Unstarted,
    InProgress,
    Partial,
    Covered,
    Deferred,
    NotApplicable
}
