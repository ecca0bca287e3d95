/*
 * Settings for the "ModelRouting" section: which models handle planning, standard execution and
 * hard edits, and the scope-file and context-size thresholds that mark an edit as hard.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class ModelRoutingOptions
{
    public const string SectionName = "ModelRouting";
    public bool Enabled { get; set; } = true;
    public string PlannerModel { get; set; } = "deepseek-fast";
    public string StandardExecutionModel { get; set; } = "deepseek-fast";
    public string HardEditModel { get; set; } = "deepseek-reasoning";
    public bool AllowReasonerForPatchGeneration { get; set; }
    public int HardEditScopeFileThreshold { get; set; } = 2;
    public int HardEditContextCharThreshold { get; set; } = 12000;
}
