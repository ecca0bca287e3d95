using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Git;

/// <summary>
/// The resolved review handed to the executor and the report: the validated
/// safe commands (proofs attached), the repository snapshot the plan was
/// grounded against, and the floor-gate classification of the overall
/// approval.
/// </summary>
public sealed record GitPlanReview(
    IReadOnlyList<GitPlannedCommand> Commands,
    IReadOnlyList<ProofStep> Proofs,
    string Snapshot,
    IReadOnlyDictionary<string, string> References,
    bool RequiresReview,
    bool RequiresExplicitApproval);
