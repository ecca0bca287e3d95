/*
 * Holds one mode's change limits and permission flags as a mutable object; unset limits are zero
 * and unset flags false.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class ExecutionModePolicyProfile
{
    public int MaxFilesChanged { get; set; }
    public int MaxLinesChangedPerFile { get; set; }
    public int MaxTotalLinesChanged { get; set; }
    /// <summary>
    /// Defaults to "resolved_scope" when not assigned.
    /// </summary>
    public string AllowedFileScope { get; set; } = "resolved_scope";
    public int MaxRepairPasses { get; set; }
    public bool AllowRepairLoop { get; set; }
    /// <summary>
    /// The only flag that starts enabled.
    /// </summary>
    public bool AllowApply { get; set; } = true;
    public bool AllowCommands { get; set; }
    public bool AllowTests { get; set; }
    public bool AllowBuildValidation { get; set; }
}
