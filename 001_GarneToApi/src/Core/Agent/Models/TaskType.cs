namespace GarneTo.Api.Core.Agent.Models;

/// <summary>
/// Plan is zero, so an unset task type reads as Plan.
/// </summary>
public enum TaskType
{
    Plan,
    Generate,
    Fix,
    Modify,
    Validate,
    Review
}
