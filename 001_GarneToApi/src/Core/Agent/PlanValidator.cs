using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Checks a planner reply: it must have parsed into a plan, and the plan must follow
/// <see cref="PlanValidationRules"/>. A failed plan is retried while fewer than two attempts were made.
/// </summary>
public sealed class PlanValidator : IPlanValidator
{
    public ValidationReport Validate(ExecutionEnvelope execution, AgentIntent intent)
    {
        var issues = new List<string>();
        if (!execution.ParsedSuccessfully || execution.Result is not PlanResult plan)
        {
            issues.Add(string.IsNullOrWhiteSpace(execution.ParseError)
                ? "Plan result is missing."
                : $"Model response could not be parsed: {execution.ParseError}");
        }
        else
        {
            issues.AddRange(PlanValidationRules.Validate(plan, intent));
        }

        return new ValidationReport
        {
            IsValid = issues.Count == 0,
            Issues = issues,
            ShouldRetry = issues.Count > 0 && execution.Attempt < 2
        };
    }
}
