/*
 * Execution policy modes, serialized to JSON by member name.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ExecutionPolicyMode
{
    PreviewOnly,
    RequireApproval,
    AutoApplySafe,
    AutoApplyWithCheckpoint,
    SuggestOnly,
    SafeApply,
    ChangedFilesOnly,
    ScopedMultiFile,
    ReviewOnly,
    Autonomous,
    DryRunOnly,
    EditAny,
    BoundedAutonomy,
    AutomatedWorkspaceEdit,
    Chat,
    ConservativePatch,
    ReviewedGeneration,
    ReviewedMultiFile,
    /// <summary>
    /// With no naming policy, the converter writes names as declared, so these two go out in
    /// lowercase.
    /// </summary>
    auto,
    quick
}
