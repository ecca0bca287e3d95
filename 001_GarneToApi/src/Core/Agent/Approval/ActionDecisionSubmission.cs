/*
 * Pairs a submission status with an optional decision and error.
 */
namespace GarneTo.Api.Core.Agent.Approval;

public sealed record ActionDecisionSubmission(
    ActionDecisionSubmissionStatus Status,
    ActionDecision? Decision,
    string? Error);
