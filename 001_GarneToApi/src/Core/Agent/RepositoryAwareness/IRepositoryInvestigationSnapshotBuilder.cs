/*
 * Turns a repository index snapshot into an investigation snapshot. That snapshot is then narrowed
 * two ways: to the architecture areas that fit an objective and contract, and to candidate files
 * per area key, eight by default.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.RepositoryAwareness;

public interface IRepositoryInvestigationSnapshotBuilder
{
    RepositoryInvestigationSnapshot Build(RepositoryIndexSnapshot snapshot);

    IReadOnlyList<RepositoryArchitectureAreaSummary> SelectAreasForObjective(
        RepositoryInvestigationSnapshot snapshot,
        string objective,
        InvestigationContract contract);

    IReadOnlyList<string> GetCandidateFiles(
        RepositoryInvestigationSnapshot snapshot,
        string areaKey,
        int maxCount = 8);
}
