/*
 * Publishes agent status asynchronously. One method takes a ready-made status event. The others
 * publish narration, stage changes, command start and completion, budget and compression status,
 * approval requests, and action, verification and awareness results.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.ActionAwareness;

namespace GarneTo.Api.Core.Agent.Status;

public interface IAgentStatusPublisher
{
    /// <summary>
    /// Publishes a narration message for a stage, optionally tied to a file path.
    /// </summary>
    Task PublishNarrationAsync(
        AgentStage stage,
        string message,
        string? relatedFilePath = null,
        CancellationToken cancellationToken = default);

    Task PublishAsync(
        AgentStatusEvent status,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes a stage event built from separate arguments. Left unset, it is a Status event of
    /// Info severity that is not terminal and needs no user action, with UserActionType.None.
    /// </summary>
    Task PublishStageAsync(
        AgentStage stage,
        AgentStatusEventType eventType = AgentStatusEventType.Status,
        AgentStatusSeverity severity = AgentStatusSeverity.Info,
        string? message = null,
        string? technicalCode = null,
        IReadOnlyDictionary<string, string>? metadata = null,
        string? relatedFilePath = null,
        bool isTerminal = false,
        bool requiresUserAction = false,
        UserActionType userActionType = UserActionType.None,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Start and completion are separate calls for the same command; completion adds the exit code
    /// and the duration in milliseconds.
    /// </summary>
    Task PublishCommandStartedAsync(
        string command,
        string? workingDirectory,
        string? shell,
        CancellationToken cancellationToken = default);

    Task PublishCommandCompletedAsync(
        string command,
        string? workingDirectory,
        string? shell,
        int exitCode,
        long durationMs,
        CancellationToken cancellationToken = default);

    Task PublishBudgetStatusAsync(
        AgentContextBudgetStatus budgetStatus,
        CancellationToken cancellationToken = default);

    Task PublishCompressionStatusAsync(
        AgentCompressionStatus compressionStatus,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes that approval is needed under an approval id, with the user action type defaulting
    /// to ApproveDiff.
    /// </summary>
    Task PublishApprovalRequiredAsync(
        string reason,
        string approvalId,
        UserActionType userActionType = UserActionType.ApproveDiff,
        CancellationToken cancellationToken = default);

    Task PublishActionResultAsync(AgentActionExecutionResult result, CancellationToken cancellationToken = default);
    Task PublishVerificationResultAsync(AgentVerificationResult result, CancellationToken cancellationToken = default);
    Task PublishActionAwarenessAsync(AgentActionAwarenessSummary summary, CancellationToken cancellationToken = default);
}
