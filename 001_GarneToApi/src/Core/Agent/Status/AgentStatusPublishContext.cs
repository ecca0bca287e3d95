/*
 * Identifies the task, run and conversation that status updates belong to, plus an optional
 * delegate for streaming events.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Status;

public sealed class AgentStatusPublishContext
{
    public string TaskId { get; init; } = string.Empty;

    public string? RunId { get; init; }

    public string? ConversationId { get; init; }

    public Func<AgentStreamEvent, CancellationToken, Task>? StreamWriter { get; init; }
}
