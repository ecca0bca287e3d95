/*
 * Records one replanning reason with its message, affected files and approval flag.
 */
namespace GarneTo.Api.Core.Agent.Planning;

public sealed record PlanReplanningObservation(
    PlanReplanningReason Reason,
    string Message,
    IReadOnlyList<string>? AffectedFiles = null,
    bool RequiresHighImpactApproval = false);
