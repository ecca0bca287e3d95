namespace GarneTo.Api.Core.Agent.Interjection;

using System.Collections.Concurrent;

/// <summary>
/// A one-shot user message injected into an in-flight autonomous run (OpenClaw-style
/// "interject"). Unlike the standard prompt queue, interjections land in an isolated mailbox
/// that is attached only between steps of the same taskId.
/// </summary>
public sealed record AgentInterjection
{
    public string Prompt { get; init; } = string.Empty;
    public DateTimeOffset ReceivedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// The backend-owned thread continuity key for linked conversations; null for
    /// legacy direct-prompt interjections that don't carry one.
    /// </summary>
    public string? ConversationKey { get; init; }
}

/// <summary>
/// Per-task queue for interjections. Enqueued from user turns while a task is in flight,
/// drained once per step by the gateway.
/// </summary>
public sealed class AgentInterjectionQueue : IAgentInterjectionQueue
{
    public bool SupportsDeferredContinuations => true;

    public bool HasDeferred(string taskId)
    {
        // Deferred lists use a plain Dictionary, so every access goes through this lock.
        lock (_deferredSync)
        {
            return _deferred.ContainsKey(taskId);
        }
    }

    public void Defer(string taskId, ClassifiedInterjection message)
    {
        lock (_deferredSync)
        {
            if (!_deferred.TryGetValue(taskId, out var list))
            {
                // The list is created on the first deferral for a task and removed in one step by
                // DrainDeferred or Clear.
                _deferred[taskId] = list = [];
            }
            list.Add(message);
        }
    }

    public IReadOnlyList<ClassifiedInterjection> DrainDeferred(string taskId)
    {
        lock (_deferredSync)
        {
            // Remove and return happen under one lock, so each deferred message goes to one caller
            // only; an unknown task returns an empty list.
            return _deferred.Remove(taskId, out var list) ? list : [];
        }
    }

    private readonly object _deferredSync = new();

    private readonly Dictionary<string, List<ClassifiedInterjection>> _deferred =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Task ids compare case-insensitively, so "Task1" and "task1" share a queue.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentQueue<AgentInterjection>> _queues =
        new(StringComparer.OrdinalIgnoreCase);

    public void Enqueue(string taskId, AgentInterjection interjection)
    {
        // Blank task ids and null interjections are dropped without error.
        if (string.IsNullOrWhiteSpace(taskId) || interjection is null)
        {
            return;
        }

        var queue = _queues.GetOrAdd(taskId, _ => new ConcurrentQueue<AgentInterjection>());
        queue.Enqueue(interjection);
    }

    public bool HasPending(string taskId)
    {
        return !string.IsNullOrWhiteSpace(taskId)
            && _queues.TryGetValue(taskId, out var queue)
            && !queue.IsEmpty;
    }

    public IReadOnlyList<AgentInterjection> Drain(string taskId)
    {
        if (string.IsNullOrWhiteSpace(taskId) || !_queues.TryGetValue(taskId, out var queue))
        {
            return Array.Empty<AgentInterjection>();
        }

        var drained = new List<AgentInterjection>();
        // Drain dequeues until empty, so items added during the loop may come out in this batch or
        // stay queued; the queue entry itself is kept.
        while (queue.TryDequeue(out var item))
        {
            drained.Add(item);
        }

        return drained;
    }

    public void Clear(string taskId)
    {
        if (string.IsNullOrWhiteSpace(taskId))
        {
            return;
        }

        // Clear removes both the direct queue and the deferred list for the task.
        _queues.TryRemove(taskId, out _);
        lock (_deferredSync)
        {
            _deferred.Remove(taskId);
        }
    }
}

/// <summary>
/// A no-op queue for when interjections are off: enqueued messages are discarded and Drain is
/// always empty.
/// </summary>
public sealed class NullAgentInterjectionQueue : IAgentInterjectionQueue
{
    public static readonly NullAgentInterjectionQueue Instance = new();

    private NullAgentInterjectionQueue()
    {
    }

    public void Enqueue(string taskId, AgentInterjection interjection)
    {
    }

    public bool HasPending(string taskId) => false;

    public IReadOnlyList<AgentInterjection> Drain(string taskId) => Array.Empty<AgentInterjection>();

    public void Clear(string taskId)
    {
    }
}
