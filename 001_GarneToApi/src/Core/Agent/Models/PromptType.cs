/*
 * Prompt kinds with fixed values: planner 0, execution 1, memory 2.
 */
namespace GarneTo.Api.Core.Agent.Models;

public enum PromptType
{
    PlannerPrompt = 0,
    ExecutionPrompt = 1,
    MemoryPrompt = 2,
}
