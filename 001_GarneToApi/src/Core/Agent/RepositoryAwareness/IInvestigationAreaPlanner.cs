/*
 * Creates an investigation plan from an objective, a contract and a repository snapshot.
 * UpdatePlan and SelectNextArea then take the current plan, which may be null, together with a
 * coverage snapshot. SelectNextArea returns a nullable area name.
 */
namespace GarneTo.Api.Core.Agent.RepositoryAwareness;

public interface IInvestigationAreaPlanner
{
    InvestigationPlanState CreatePlan(
        string objective,
        InvestigationContract contract,
        RepositoryInvestigationSnapshot snapshot);

    InvestigationPlanState UpdatePlan(
        InvestigationPlanState? current,
        InvestigationAreaCoverageSnapshot coverage);

    string? SelectNextArea(
        InvestigationPlanState? current,
        InvestigationAreaCoverageSnapshot coverage);
}
