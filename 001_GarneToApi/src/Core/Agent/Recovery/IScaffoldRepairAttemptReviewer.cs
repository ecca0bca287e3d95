/*
 * Reviews one scaffold repair attempt and returns a decision about it, asynchronously and
 * cancellably.
 */
namespace GarneTo.Api.Core.Agent.Recovery;

public interface IScaffoldRepairAttemptReviewer
{
    Task<ScaffoldRepairAttemptDecision> ReviewAttemptAsync(
        ScaffoldRepairAttemptReview request,
        CancellationToken cancellationToken = default);
}
