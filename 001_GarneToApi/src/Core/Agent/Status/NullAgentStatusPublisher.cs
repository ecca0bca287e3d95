using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.ActionAwareness;

namespace GarneTo.Api.Core.Agent.Status;

/// <summary>The status publisher of an orchestrator wired without one: it publishes nothing.</summary>
public sealed class NullAgentStatusPublisher : IAgentStatusPublisher
{
    /// <summary>
    /// One shared instance, since it holds no state.
    /// </summary>
    public static NullAgentStatusPublisher Instance { get; } = new();

    /// <summary>
    /// Every method returns a completed task without reading its arguments: nothing is published,
    /// nothing throws, and cancellation is never observed.
    /// </summary>
    public Task PublishNarrationAsync(AgentStage stage, string message, string? relatedFilePath = null, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task PublishAsync(AgentStatusEvent status, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task PublishStageAsync(AgentStage stage, AgentStatusEventType eventType = AgentStatusEventType.Status, AgentStatusSeverity severity = AgentStatusSeverity.Info, string? message = null, string? technicalCode = null, IReadOnlyDictionary<string, string>? metadata = null, string? relatedFilePath = null, bool isTerminal = false, bool requiresUserAction = false, UserActionType userActionType = UserActionType.None, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task PublishCommandStartedAsync(string command, string? workingDirectory, string? shell, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task PublishCommandCompletedAsync(string command, string? workingDirectory, string? shell, int exitCode, long durationMs, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task PublishBudgetStatusAsync(AgentContextBudgetStatus budgetStatus, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task PublishCompressionStatusAsync(AgentCompressionStatus compressionStatus, CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// Approval requests are dropped as well, so through this publisher no user is ever asked to
    /// approve.
    /// </summary>
    public Task PublishApprovalRequiredAsync(string reason, string approvalId, UserActionType userActionType = UserActionType.ApproveDiff, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task PublishActionResultAsync(AgentActionExecutionResult result, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task PublishVerificationResultAsync(AgentVerificationResult result, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task PublishActionAwarenessAsync(AgentActionAwarenessSummary summary, CancellationToken cancellationToken = default) => Task.CompletedTask;
}
