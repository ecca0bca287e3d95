/*
 * Patch pipeline in three steps: plan from an intent, preview that plan, then apply an approved
 * patch.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Patching.Engine;

public interface IPatchApplicationEngine
{
    Task<PatchPlanResult> PlanAsync(
        PatchIntent intent,
        CancellationToken cancellationToken);

    Task<PatchPreviewResult> PreviewAsync(
        PatchPlan plan,
        CancellationToken cancellationToken);

    /// <summary>
    /// Apply takes an approved patch, not a plan or a preview.
    /// </summary>
    Task<PatchApplyResult> ApplyApprovedAsync(
        ApprovedPatch approvedPatch,
        CancellationToken cancellationToken);
}
