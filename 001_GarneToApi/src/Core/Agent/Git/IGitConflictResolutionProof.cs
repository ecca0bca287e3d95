/*
 * Produces a proof step for pending approval patches in a repository root, tied to a task id.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Patching.Engine;

namespace GarneTo.Api.Core.Agent.Git;

public interface IGitConflictResolutionProof
{
    Task<ProofStep> VerifyAsync(
        string root,
        string taskId,
        IReadOnlyList<PendingApprovalPatch> patches,
        CancellationToken token);
}
