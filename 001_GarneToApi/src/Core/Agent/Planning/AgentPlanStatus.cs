
/*
 * Lifecycle states of an agent plan; Draft is the default.
 */
namespace GarneTo.Api.Core.Agent.Planning;

public enum AgentPlanStatus
{
    Draft,
    Running,
    Paused,
    Completed,
    Blocked,
    Cancelled,
}
