/*
 * Describes one planned change step: its target file and symbol, its kind, scope, size and risk,
 * how it should be carried out, whether it already holds, and its place in feature and step order.
 */
namespace GarneTo.Api.Core.Agent.Patching.Planning;

public sealed class ChangePlanOperation
{
    /// <summary>
    /// Each new instance gets a fresh GUID in "N" form, 32 hex digits without hyphens, unless the
    /// initializer sets one.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Description { get; init; } = string.Empty;
    public string TargetPath { get; init; } = string.Empty;
    public ChangeOperationType Type { get; init; }
    public ChangeScope Scope { get; init; } = ChangeScope.File;
    public ChangeSize Size { get; init; } = ChangeSize.Small;
    public ChangeRiskLevel RiskLevel { get; init; }
    public string TargetSymbol { get; init; }
    public string PreferredStrategy { get; init; } = string.Empty;
    public bool RequiresLlm { get; init; }
    public double Confidence { get; init; } = 1.0;
    public OperationPlanAuthority Authority { get; init; }
    public string AnchorText { get; init; }
    public string InsertText { get; init; }
    /// <summary>
    /// Inserted text goes before the anchor unless another position is given.
    /// </summary>
    public string InsertPosition { get; init; } = "Before";
    public bool AlreadySatisfied { get; init; }
    public string ExistingEvidence { get; init; }
    public string ExecutionInstruction { get; init; }
    public string ExecutionContext { get; init; }
    // The feature this step belongs to.
    public string FeatureId { get; init; } = string.Empty;
    public string FeatureTitle { get; init; } = string.Empty;
    // The feature's execution order.
    public int FeatureOrder { get; set; }
    public int StepOrder { get; init; }
    public string StepNarration { get; init; } = string.Empty;
}
