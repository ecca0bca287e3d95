/*
 * Holds one ExecutionModePolicyProfile per execution mode plus a master switch, and maps a mode to
 * its profile for ExecutionModePolicyEngine. The engine reads a limit of 0 as no cap, a file scope
 * of "any" as unrestricted, and AllowApply as the gate for applying edits. The defaults below
 * therefore set how permissive each mode is out of the box.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class ExecutionModePolicyOptions
{
    /// <summary>
    /// Holds the configuration section name for these options.
    /// </summary>
    public const string SectionName = "ExecutionModePolicy";

    public ExecutionModePolicyProfile GetProfile(ExecutionPolicyMode mode)
    {
        // Any value not listed, such as an undefined enum number, falls back to the
        // RequireApproval profile, which cannot apply edits by default.
        return mode switch
        {
            ExecutionPolicyMode.PreviewOnly => PreviewOnly,
            ExecutionPolicyMode.RequireApproval => RequireApproval,
            ExecutionPolicyMode.AutoApplySafe => AutoApplySafe,
            ExecutionPolicyMode.AutoApplyWithCheckpoint => AutoApplyWithCheckpoint,
            ExecutionPolicyMode.SuggestOnly => SuggestOnly,
            ExecutionPolicyMode.SafeApply => SafeApply,
            ExecutionPolicyMode.ChangedFilesOnly => ChangedFilesOnly,
            ExecutionPolicyMode.ScopedMultiFile => ScopedMultiFile,
            ExecutionPolicyMode.ReviewOnly => ReviewOnly,
            ExecutionPolicyMode.Autonomous => Autonomous,
            _ => RequireApproval
        };
    }

    /// <summary>
    /// When false, the engine's Resolve defers to NullExecutionModePolicyEngine and Evaluate allows
    /// every request.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Everything is off. In the engine this mode cannot even produce a preview, so any changed
    /// file is denied.
    /// </summary>
    public ExecutionModePolicyProfile SuggestOnly { get; set; } = new()
    {
        AllowedFileScope = "resolved_scope",
        MaxFilesChanged = 0,
        MaxLinesChangedPerFile = 0,
        MaxTotalLinesChanged = 0,
        MaxRepairPasses = 0,
        AllowApply = false,
        AllowRepairLoop = false,
        AllowCommands = false,
        AllowTests = false,
        AllowBuildValidation = false
    };

    /// <summary>
    /// These zero limits do not come into play for edits, because EvaluateRunProgress allows
    /// preview-mode changes before it checks any cap.
    /// </summary>
    public ExecutionModePolicyProfile PreviewOnly { get; set; } = new()
    {
        AllowedFileScope = "resolved_scope",
        MaxFilesChanged = 0,
        MaxLinesChangedPerFile = 0,
        MaxTotalLinesChanged = 0,
        MaxRepairPasses = 0,
        AllowApply = false,
        AllowRepairLoop = false,
        AllowCommands = false,
        AllowTests = false,
        AllowBuildValidation = false
    };

    /// <summary>
    /// Has the same caps as the apply modes but with AllowApply off. The engine still treats this
    /// mode as preview-capable and never applies changes in it.
    /// </summary>
    public ExecutionModePolicyProfile RequireApproval { get; set; } = new()
    {
        AllowedFileScope = "resolved_scope",
        MaxFilesChanged = 3,
        MaxLinesChangedPerFile = 220,
        MaxTotalLinesChanged = 600,
        MaxRepairPasses = 0,
        AllowApply = false,
        AllowRepairLoop = false,
        AllowCommands = false,
        AllowTests = true,
        AllowBuildValidation = true
    };

    /// <summary>
    /// AutoApplySafe, AutoApplyWithCheckpoint and SafeApply start with identical values: up to 3
    /// files, 220 lines per file, 600 lines in total and no repair passes.
    /// </summary>
    public ExecutionModePolicyProfile AutoApplySafe { get; set; } = new()
    {
        AllowedFileScope = "resolved_scope",
        MaxFilesChanged = 3,
        MaxLinesChangedPerFile = 220,
        MaxTotalLinesChanged = 600,
        MaxRepairPasses = 0,
        AllowApply = true,
        AllowRepairLoop = false,
        AllowCommands = false,
        AllowTests = true,
        AllowBuildValidation = true
    };

    public ExecutionModePolicyProfile AutoApplyWithCheckpoint { get; set; } = new()
    {
        AllowedFileScope = "resolved_scope",
        MaxFilesChanged = 3,
        MaxLinesChangedPerFile = 220,
        MaxTotalLinesChanged = 600,
        MaxRepairPasses = 0,
        AllowApply = true,
        AllowRepairLoop = false,
        AllowCommands = false,
        AllowTests = true,
        AllowBuildValidation = true
    };

    public ExecutionModePolicyProfile SafeApply { get; set; } = new()
    {
        AllowedFileScope = "resolved_scope",
        MaxFilesChanged = 3,
        MaxLinesChangedPerFile = 220,
        MaxTotalLinesChanged = 600,
        MaxRepairPasses = 0,
        AllowApply = true,
        AllowRepairLoop = false,
        AllowCommands = false,
        AllowTests = true,
        AllowBuildValidation = true
    };

    /// <summary>
    /// Limits edits to the request's autonomy changed files, or to the resolved scope when none are
    /// listed, and allows one repair pass.
    /// </summary>
    public ExecutionModePolicyProfile ChangedFilesOnly { get; set; } = new()
    {
        AllowedFileScope = "changed_files",
        MaxFilesChanged = 12,
        MaxLinesChangedPerFile = 300,
        MaxTotalLinesChanged = 1200,
        MaxRepairPasses = 1,
        AllowApply = true,
        AllowRepairLoop = true,
        AllowCommands = false,
        AllowTests = true,
        AllowBuildValidation = true
    };

    /// <summary>
    /// InferMode picks this mode for autonomy requests or for scopes with more than one file.
    /// </summary>
    public ExecutionModePolicyProfile ScopedMultiFile { get; set; } = new()
    {
        AllowedFileScope = "resolved_scope",
        MaxFilesChanged = 30,
        MaxLinesChangedPerFile = 500,
        MaxTotalLinesChanged = 2500,
        MaxRepairPasses = 2,
        AllowApply = true,
        AllowRepairLoop = true,
        AllowCommands = true,
        AllowTests = true,
        AllowBuildValidation = true
    };

    /// <summary>
    /// The "any" scope removes file restriction and the zero limits remove every size cap, leaving
    /// only the three-pass repair cap.
    /// </summary>
    public ExecutionModePolicyProfile Autonomous { get; set; } = new()
    {
        AllowedFileScope = "any",
        MaxFilesChanged = 0,
        MaxLinesChangedPerFile = 0,
        MaxTotalLinesChanged = 0,
        MaxRepairPasses = 3,
        AllowApply = true,
        AllowRepairLoop = true,
        AllowCommands = true,
        AllowTests = true,
        AllowBuildValidation = true
    };

    /// <summary>
    /// Nothing can be applied, but tests and build validation stay on, so Validate tasks pass
    /// EvaluateTaskType. InferMode selects this mode for Review tasks.
    /// </summary>
    public ExecutionModePolicyProfile ReviewOnly { get; set; } = new()
    {
        AllowedFileScope = "resolved_scope",
        MaxFilesChanged = 0,
        MaxLinesChangedPerFile = 0,
        MaxTotalLinesChanged = 0,
        MaxRepairPasses = 0,
        AllowApply = false,
        AllowRepairLoop = false,
        AllowCommands = false,
        AllowTests = true,
        AllowBuildValidation = true
    };
}
