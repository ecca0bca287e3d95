/*
 * Loads rule prompt sections for a workspace and an optional mode, and names the section kinds,
 * from base system to task contract.
 */
namespace GarneTo.Api.Core.Agent.Prompts;

public interface IRuleSourceLoader
{
    Task<IReadOnlyList<PromptSection>> LoadAsync(
        string workspaceRoot,
        string? mode,
        CancellationToken cancellationToken = default);
}

public enum PromptSectionKind
{
    BaseSystem,
    BuiltInModeRole,
    BuiltInModeInstructions,
    GlobalRules,
    ModeRules,
    AgentRules,
    RuntimeConstraints,
    TaskContract,
}
