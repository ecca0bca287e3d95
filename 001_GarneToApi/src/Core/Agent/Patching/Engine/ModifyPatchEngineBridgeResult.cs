/*
 * Holds the outcome of a modify-patch run: either each stage's result from plan to batch
 * execution, or a failure type and message. The two factory methods set Success together with the
 * matching fields.
 */
using GarneTo.Api.Core.Agent.Patching.Engine.Batching;
using GarneTo.Api.Core.Agent.Patching.Planning;
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Patching.Engine;

public sealed class ModifyPatchEngineBridgeResult
{
    public bool Success { get; init; }

    public PatchPlanResult? PlanResult { get; init; }

    public PatchPreviewResult? PreviewResult { get; init; }

    public ChangePlan? ChangePlan { get; init; }
    public PatchCoverageValidationResult? CoverageValidation { get; init; }

    public PatchBatchExecutionResult? BatchExecutionResult { get; init; }


    public AgentFailureType? FailureType { get; init; }

    public string? FailureMessage { get; init; }

    /// <summary>
    /// Fills all five stage results and leaves the failure fields null, so callers can branch on
    /// Success alone.
    /// </summary>
    public static ModifyPatchEngineBridgeResult Succeeded(PatchPlanResult plan, PatchPreviewResult preview, ChangePlan changePlan, PatchCoverageValidationResult coverageValidation, PatchBatchExecutionResult batchExecutionResult) => new()
    {
        Success = true, PlanResult = plan, PreviewResult = preview, ChangePlan = changePlan, CoverageValidation = coverageValidation, BatchExecutionResult = batchExecutionResult
    };
    /// <summary>
    /// Only the failure fields are set, so every stage result stays null.
    /// </summary>
    public static ModifyPatchEngineBridgeResult Failed(AgentFailureType failureType, string failureMessage) => new()
    {
        Success = false, FailureType = failureType, FailureMessage = failureMessage
    };


}
