using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// What the planner's instructions ask of a plan: at least one step, and every step naming one
/// target file, a modify or generate action, plan text and an instruction for the executor.
/// </summary>
internal static class PlanValidationRules
{
    public static IEnumerable<string> Validate(PlanResult plan, AgentIntent intent)
    {
        var steps = plan.Steps ?? Array.Empty<PlanStep>();
        if (steps.Count == 0)
        {
            yield return "Plan result requires at least one step.";
            yield break;
        }

        for (var index = 0; index < steps.Count; index++)
        {
            var step = steps[index];
            var number = index + 1;
            if (string.IsNullOrWhiteSpace(step?.TargetPath ?? step?.Prompt?.TargetPath))
                yield return $"Plan step {number} must target exactly one file.";
            var action = step?.Action is { Length: > 0 } stepAction ? stepAction : step?.Prompt?.Action;
            if (!string.Equals(action, "modify", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(action, "generate", StringComparison.OrdinalIgnoreCase))
                yield return $"Plan step {number} action must be modify or generate.";
            if (string.IsNullOrWhiteSpace(step?.Plan) && string.IsNullOrWhiteSpace(step?.Description))
                yield return $"Plan step {number} requires a plan string.";
            if (string.IsNullOrWhiteSpace(step?.Prompt?.Instruction))
                yield return $"Plan step {number} requires a prompt instruction.";
        }
    }
}
