/*
 * States of a single plan step; Pending is the default.
 */
namespace GarneTo.Api.Core.Agent.Planning;

public enum AgentPlanStepStatus
{
    Pending,
    Running,
    Completed,
    Failed,
    Blocked,
    Skipped,
}
