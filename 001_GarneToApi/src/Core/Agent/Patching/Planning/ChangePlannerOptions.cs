namespace GarneTo.Api.Core.Agent.Patching.Planning;

/// <summary>
/// Toggles for the plan-ahead (ChangePlanner) pipeline, bound from the <c>ChangePlanner</c> section.
/// </summary>
public sealed class ChangePlannerOptions
{
    /// <summary>
    /// Must match the configuration section name the options are bound from; renaming it silently
    /// leaves every toggle at its default.
    /// </summary>
    public const string SectionName = "ChangePlanner";

    /// <summary>
    /// When a request spans several existing owner surfaces, plan one multi-file plan across
    /// all in-scope files. When false, the planner keeps only its top file-set.
    /// </summary>
    public bool MultiFileOperationPlanning { get; set; } = true;
}
