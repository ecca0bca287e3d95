using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Modes;

namespace GarneTo.Api.Core.Agent.Interjection;

/// <summary>
/// Runs a queued read-only task beside the owner's run: the agent in its read-only mode, on the
/// owner's workspace and provider, with the task's own id as its interjection channel. A task
/// without read-only access is declined; a run that ends needing the user or writing files is
/// deferred to run as ordinary queued work.
/// </summary>
public sealed class IndependentQueuedReadExecutor : IIndependentQueuedReadExecutor
{
    private readonly IAgentOrchestrator _orchestrator;

    public IndependentQueuedReadExecutor(IAgentOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    public async Task<IndependentReadResult> ExecuteAsync(
        QueuedTask item,
        AgentRequest owner,
        Func<AgentStreamEvent, Task> stream,
        CancellationToken token)
    {
        if (item.ReadOnlyAccess is null || string.IsNullOrWhiteSpace(item.Text))
        {
            return new IndependentReadResult(IndependentReadDisposition.Declined);
        }

        var response = await _orchestrator.RunAsync(new AgentRequest
        {
            Input = item.Text,
            OriginalInput = item.Text,
            SessionId = owner.SessionId,
            Context = owner.Context,
            UseLocal = owner.UseLocal,
            ProviderSelection = owner.ProviderSelection,
            ModelSettings = owner.ModelSettings,
            Mode = AgentExecutionModes.ReadOnly,
            OwnerTaskId = item.Id
        }, stream, token).ConfigureAwait(false);

        var answer = response.Content;
        return response.FileWritePerformed == true || response.PendingApprovalPatches.Count > 0 ||
               !string.IsNullOrWhiteSpace(response.ClarificationMessage) || string.IsNullOrWhiteSpace(answer)
            ? new IndependentReadResult(IndependentReadDisposition.Deferred)
            : new IndependentReadResult(IndependentReadDisposition.Completed, answer);
    }
}
