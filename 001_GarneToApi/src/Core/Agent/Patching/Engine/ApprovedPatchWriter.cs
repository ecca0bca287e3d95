using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Checkpoints;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Patching.Engine;

/// <summary>
/// Writes a response's pending patches as an approval does: the files are folded into the run's
/// checkpoint (its new-file baseline) before the patches land and marked as the agent's once
/// written, so the task's rollback restores them. It stops at the first patch that cannot be
/// applied and returns that result.
/// </summary>
internal static class ApprovedPatchWriter
{
    internal static async Task<(CheckpointSnapshot? Checkpoint, IReadOnlyList<string> Changed, PatchApplyResult? Failure)> WriteAsync(
        IPatchApplicationEngine engine, ICheckpointManager? checkpoints, string taskId, AgentResponse response, CancellationToken cancellationToken)
    {
        var paths = response.PendingApprovalPatches.Select(patch => Path.GetFullPath(Path.Combine(patch.WorkspaceRoot ?? string.Empty, patch.TargetPath))).ToArray();
        var checkpoint = checkpoints?.FoldIntoBaseline(taskId, paths);
        var changed = new List<string>();
        foreach (var (patch, index) in response.PendingApprovalPatches.Select((patch, index) => (patch, index)))
        {
            var result = await engine.ApplyApprovedAsync(new ApprovedPatch
            {
                TaskId = taskId,
                ApprovalId = string.IsNullOrWhiteSpace(patch.ApprovalId) ? response.ApprovalId ?? string.Empty : patch.ApprovalId,
                PatchId = string.IsNullOrWhiteSpace(patch.PatchId) ? $"{response.ApprovalId}:patch:{index}" : patch.PatchId,
                WorkspaceRoot = patch.WorkspaceRoot ?? string.Empty,
                TargetPath = patch.TargetPath,
                OriginalHash = patch.OriginalHash,
                ProposedHash = patch.ProposedHash,
                ProposedContent = patch.ProposedContent,
                Diff = patch.Diff
            }, cancellationToken).ConfigureAwait(false);
            if (!result.Applied)
            {
                return (checkpoint, changed.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), result);
            }

            changed.AddRange(result.ChangedFiles.Count > 0 ? result.ChangedFiles : [patch.TargetPath]);
            if (File.Exists(paths[index])) checkpoints?.MarkAgentChangedFile(taskId, paths[index], File.ReadAllText(paths[index]));
        }

        return (checkpoint, changed.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), null);
    }
}
