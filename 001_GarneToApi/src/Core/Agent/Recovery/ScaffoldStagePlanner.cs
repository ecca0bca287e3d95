/*
 * Declares the planner contract and the stage record it produces; the module-aware Plan overload
 * by default ignores the selection and calls the two-argument Plan.
 */
namespace GarneTo.Api.Core.Agent.Recovery;

public interface IScaffoldStagePlanner
{
    IReadOnlyList<ScaffoldStage> Plan(string objective, string? appDepth = null);
    IReadOnlyList<ScaffoldStage> Plan(string objective, string? appDepth, ScaffoldModuleSelection modules)
    {
        return Plan(objective, appDepth);
    }
}

public sealed record ScaffoldStage(
    string Name,
    string Instruction,
    bool BuildCheckpoint = false,
    string? Intent = null,
    bool IsFeature = false,
    ScaffoldStageKind Kind = ScaffoldStageKind.Domain,
    string? RequiredCapability = null,
    ScaffoldStageComponent Component = ScaffoldStageComponent.General);
