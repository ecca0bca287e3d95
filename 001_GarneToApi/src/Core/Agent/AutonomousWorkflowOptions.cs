/*
 * Holds adjustable workflow settings, each with a default: step and repair-cycle limits come as a
 * default plus an absolute ceiling.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class AutonomousWorkflowOptions
{
    public const string SectionName = "AutonomousWorkflow";

    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Each default starts below its ceiling: 6 under 20 steps, 1 under 2 repair cycles.
    /// </summary>
    public int DefaultMaxSteps { get; set; } = 6;
    public int AbsoluteMaxSteps { get; set; } = 20;
    public int DefaultMaxRepairCycles { get; set; } = 1;
    public int AbsoluteMaxRepairCycles { get; set; } = 2;
    public int MaxScopeFiles { get; set; } = 80;
}
