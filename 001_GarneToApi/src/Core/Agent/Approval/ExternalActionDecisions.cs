/*
 * Keeps, in memory, the actions that are waiting for a decision, keyed by action id, each with its
 * normalized experience mode and a completion source. Register hands the caller a task that
 * finishes when TryResolve, either directly or through ResolveForConversation, removes the entry
 * and sets its decision. The lookup methods only read the shared map.
 */
using System.Collections.Concurrent;

namespace GarneTo.Api.Core.Agent.Approval;

public sealed record ExternalActionDecisionResult(
    string ActionId,
    bool Approved,
    string PayloadHash,
    string? Feedback,
    string? Source);

public sealed class PendingActionDecisions
{
    private readonly ConcurrentDictionary<string, PendingAction> _pending = new(StringComparer.Ordinal);

    public Task<ActionDecision> Register(ActionRequest action, string experienceMode)
    {
        var pending = new PendingAction(
            action,
            string.IsNullOrWhiteSpace(experienceMode) ? "simple" : experienceMode.Trim().ToLowerInvariant(),
            new TaskCompletionSource<ActionDecision>(TaskCreationOptions.RunContinuationsAsynchronously));
        // A second registration with the same id throws and leaves the first waiter in place.
        if (!_pending.TryAdd(action.ActionId, pending))
            throw new InvalidOperationException(
                "Action '" + action.ActionId + "' is already awaiting a decision.");
        return pending.Completion.Task;
    }

    public bool TryGet(string actionId, out ActionRequest action)
    {
        if (_pending.TryGetValue(actionId, out var pending))
        {
            action = pending.Action;
            return true;
        }
        action = null!;
        return false;
    }

    public bool TryGetContext(
        string actionId,
        out ActionRequest action,
        out string experienceMode)
    {
        if (_pending.TryGetValue(actionId, out var pending))
        {
            action = pending.Action;
            experienceMode = pending.ExperienceMode;
            return true;
        }
        action = null!;
        experienceMode = null!;
        return false;
    }

    public ActionRequest? GetForTask(string taskId)
    {
        // The dictionary's enumeration order is not defined, so when several actions share a task
        // the one returned is arbitrary.
        return _pending.Values.Select(item => item.Action)
            .FirstOrDefault(action => string.Equals(action.TaskId, taskId, StringComparison.Ordinal));
    }

    public IReadOnlyList<ActionRequest> GetForConversation(string conversationId)
    {
        return _pending.Values.Select(item => item.Action)
            .Where(action => string.Equals(action.ConversationId, conversationId, StringComparison.Ordinal))
            .ToArray();
    }

    public bool TryResolve(string actionId, ActionDecision decision)
    {
        // Removing before completing means that when two callers race on the same id, only the one
        // whose removal succeeds sets the result.
        if (!_pending.TryRemove(actionId, out var pending)) return false;
        return pending.Completion.TrySetResult(decision);
    }

    public int ResolveForConversation(string conversationId, ActionDecision decision)
    {
        var released = 0;
        // ToArray takes a snapshot, so entries added or removed during the loop do not disturb it.
        foreach (var item in _pending.ToArray())
        {
            if (!string.Equals(item.Value.Action.ConversationId, conversationId, StringComparison.Ordinal)) continue;
            if (TryResolve(item.Key, decision)) released++;
        }
        return released;
    }

    public void Remove(string actionId)
    {
        // The entry is dropped without completing its task, so anything awaiting Register's task
        // keeps waiting.
        _pending.TryRemove(actionId, out _);
    }

    private sealed record PendingAction(
        ActionRequest Action,
        string ExperienceMode,
        TaskCompletionSource<ActionDecision> Completion);
}
