/*
 * Stores the newest investigation result for each task id, and evicts the earliest-added tasks
 * once more than 64 are tracked.
 */
using System.Collections.Concurrent;

namespace GarneTo.Api.Core.Agent.Approval;

/// <summary>
/// Bounded memory of the latest investigation result kept for each task.
/// </summary>
public sealed class TaskInvestigationMemory
{
    private const int MaxTasks = 64;

    private readonly ConcurrentDictionary<string, LlmInvestigationResult> _latest = new(StringComparer.Ordinal);
    private readonly ConcurrentQueue<string> _order = new();

    public void Keep(string taskId, LlmInvestigationResult investigation)
    {
        // Replacing a known task's result does not requeue it, so eviction order follows each
        // task's first Keep, not its latest one.
        if (!_latest.TryAdd(taskId, investigation))
        {
            _latest[taskId] = investigation;
            return;
        }

        _order.Enqueue(taskId);
        // Trims the oldest ids until at most 64 remain; e.g. the 65th new task evicts the first.
        while (_order.Count > MaxTasks && _order.TryDequeue(out var oldest))
        {
            _latest.TryRemove(oldest, out _);
        }
    }

    public LlmInvestigationResult? Latest(string taskId) =>
        _latest.TryGetValue(taskId, out var investigation) ? investigation : null;
}
