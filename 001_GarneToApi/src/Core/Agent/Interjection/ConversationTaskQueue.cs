/*
 * Holds one ordered task list per conversation key and loads it lazily from a JSON file on first
 * access. Every read and change happens under one lock, and each change is written back through a
 * temporary file. Tasks move from queued to running to a final state. StartNext runs one
 * sequential task at a time, while independent read-only tasks are leased to a named owner, up to
 * three at once. Those leased tasks are completed with an answer and then acknowledged by each
 * consumer. Without a directory nothing is persisted and Save reports success.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace GarneTo.Api.Core.Agent.Interjection;

public sealed class ConversationTaskQueue : IConversationTaskQueue
{
    /// <summary>
    /// Finish prunes the earliest eligible final tasks once more than this many exist.
    /// </summary>
    private const int MaximumFinishedKept = 20;

    private readonly string? _directory;
    /// <summary>
    /// A random value per instance, prefixed to each lease owner so leases from another instance
    /// can be told apart.
    /// </summary>
    private readonly string workerInstance = Guid.NewGuid().ToString("N");
    /// <summary>
    /// The dictionary ignores case and Items trims keys, and File lowercases them, so "Abc " and
    /// "abc" share one list and one file.
    /// </summary>
    private readonly Dictionary<string, List<QueuedTask>> _queues = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();

    public ConversationTaskQueue(string? directory = null)
    {
        // A blank directory turns the queue into a memory-only store.
        _directory = string.IsNullOrWhiteSpace(directory) ? null : directory;
    }

    public IReadOnlyList<QueuedTask> List(string conversationKey)
    {
        lock (_sync)
        {
            // Copy hands out detached arrays so callers cannot change internal paths or delivery
            // lists.
            return Items(conversationKey).Select(Copy).ToArray();
        }
    }

    public QueuedTask Add(string conversationKey, string text, string placement)
    {
        lock (_sync)
        {
            var items = Items(conversationKey);
            // The id is "q-" plus 32 hex digits, sliced to 14 characters: "q-" and 12 hex digits.
            var item = new QueuedTask(
                $"q-{Guid.NewGuid():N}"[..14],
                text.Trim(),
                "queued",
                DateTimeOffset.UtcNow);
            // The Save result is not checked here, so the task stays in memory whether or not the
            // write succeeded.
            items.Insert(InsertionIndex(items, placement, movingId: null), item);
            Save(conversationKey, items);
            return item;
        }
    }

    public bool CompleteIndependentRead(string key, string id, string answer)
    {
        // Empty, whitespace-only or over-64,000-character answers are rejected before taking the
        // lock.
        if (string.IsNullOrWhiteSpace(answer) || answer.Length > 64_000)
        {
            return false;
        }
        lock (_sync)
        {
            var items = Items(key);
            // Only leased tasks qualify; a sequentially started running task has no
            // BackgroundOwner.
            var index = items.FindIndex(item => item.Id == id && item.State == "running" && item.BackgroundOwner is not null);
            if (index < 0)
            {
                return false;
            }
            var previous = items[index];
            items[index] = previous with { State = "done", Completion = new QueuedTaskCompletion(answer, DateTimeOffset.UtcNow, []) };
            if (Save(key, items))
            {
                return true;
            }

            // Restores the earlier record so memory still matches the file when the write fails.
            items[index] = previous;
            return false;
        }
    }

    public bool AcknowledgeCompletion(string key, string id, string consumer)
    {
        var validConsumer = consumer is "cli" or "desktop" or "vscode";
        if (!validConsumer)
        {
            return false;
        }
        lock (_sync)
        {
            var items = Items(key);
            var index = items.FindIndex(item => item.Id == id && item.State == "done" && item.Completion is not null);
            if (index < 0)
            {
                return false;
            }

            var previous = items[index];
            // A repeated acknowledgement succeeds without rewriting the file.
            if (previous.Completion!.DeliveredTo.Contains(consumer))
            {
                return true;
            }

            items[index] = previous with
            {
                Completion = previous.Completion with
                {
                    DeliveredTo = [.. previous.Completion.DeliveredTo, consumer]
                }
            };
            if (Save(key, items))
            {
                return true;
            }

            items[index] = previous;
            return false;
        }
    }

    public QueuedTask AddIndependentRead(string key, string text, string placement, QueuedReadOnlyAccess access)
    {
        lock (_sync)
        {
            // Add takes the same lock again, which Monitor allows, and saves once. The record
            // carrying a copy of the access paths then replaces it and is saved again.
            var item = Add(key, text, placement) with { ReadOnlyAccess = new QueuedReadOnlyAccess(access.Paths.ToArray()) };
            var items = Items(key);
            items[items.FindIndex(candidate => candidate.Id == item.Id)] = item;
            Save(key, items);
            return Copy(item);
        }
    }

    public QueuedTask? TryStartIndependentRead(string key, string owner, Func<QueuedReadOnlyAccess, bool> eligible, int maximum = 3)
    {
        lock (_sync)
        {
            var items = Items(key);
            var running = items.Where(item => item.State == "running").ToArray();
            // The concurrency cap is clamped to three: maximum 5 still allows three leases. Any
            // running task without an owner is a sequential task and blocks all leasing.
            if (string.IsNullOrWhiteSpace(owner) || maximum < 1 || running.Length >= Math.Min(maximum, 3) || running.Any(item => item.BackgroundOwner is null))
            {
                return null;
            }
            // Only the earliest queued task is considered. If it lacks ReadOnlyAccess or fails the
            // eligibility check, null is returned even when later queued reads would qualify.
            var index = items.FindIndex(item => item.State == "queued");
            if (index < 0 || items[index].ReadOnlyAccess is not { } access || !eligible(new QueuedReadOnlyAccess(access.Paths.ToArray())))
            {
                return null;
            }
            var previous = items[index];
            items[index] = previous with { State = "running", BackgroundOwner = $"{workerInstance}:{owner}" };
            if (!Save(key, items))
            {
                items[index] = previous;
                return null;
            }
            return Copy(items[index]);
        }
    }

    public bool DeferIndependentRead(string key, string id)
    {
        lock (_sync)
        {
            var items = Items(key);
            var index = items.FindIndex(item => item.Id == id && item.State == "running" && item.BackgroundOwner is not null);
            if (index < 0)
            {
                return false;
            }
            // Clearing ReadOnlyAccess makes this an ordinary queued task, which
            // TryStartIndependentRead will not claim again but StartNext can.
            items[index] = items[index] with { State = "queued", ReadOnlyAccess = null, BackgroundOwner = null };
            Save(key, items);
            return true;
        }
    }

    private static QueuedTask Copy(QueuedTask item)
    {
        var copy = item with
        {
            ReadOnlyAccess = item.ReadOnlyAccess is { } access ? new QueuedReadOnlyAccess(access.Paths.ToArray()) : null,
            Completion = item.Completion is null ? null : item.Completion with { DeliveredTo = item.Completion.DeliveredTo.ToArray() }
        };
        return copy;
    }

    public bool Move(string conversationKey, string id, string placement)
    {
        lock (_sync)
        {
            var items = Items(conversationKey);
            // Only queued tasks can be moved.
            var index = items.FindIndex(item => item.Id == id && item.State == "queued");
            if (index < 0)
            {
                return false;
            }

            var item = items[index];
            items.RemoveAt(index);
            // The item is removed before the index is computed, and its own id is excluded as an
            // anchor.
            items.Insert(InsertionIndex(items, placement, id), item);
            Save(conversationKey, items);
            return true;
        }
    }

    public QueuedTask? StartNext(string conversationKey)
    {
        lock (_sync)
        {
            var items = Items(conversationKey);
            // Any running task blocks this method, leased reads included.
            if (items.Any(item => item.State == "running"))
            {
                return null;
            }

            var index = items.FindIndex(item => item.State == "queued");
            if (index < 0)
            {
                return null;
            }

            // No BackgroundOwner is set, and that marks the task as sequential for
            // TryStartIndependentRead.
            items[index] = items[index] with { State = "running" };
            Save(conversationKey, items);
            return Copy(items[index]);
        }
    }

    public bool Finish(string conversationKey, string id, string state)
    {
        if (!QueuedTaskStates.IsFinal(state))
        {
            return false;
        }

        lock (_sync)
        {
            var items = Items(conversationKey);
            // Queued and running tasks can both be finished.
            var index = items.FindIndex(item => item.Id == id && !QueuedTaskStates.IsFinal(item.State));
            if (index < 0)
            {
                return false;
            }

            items[index] = items[index] with { State = state };
            // Only final tasks with no completion, or a completion acknowledged by all three
            // consumers, can be pruned. For example, 23 such tasks lose their first three in list
            // order, and unacknowledged completions are kept whatever their number.
            var finished = items.Where(item => QueuedTaskStates.IsFinal(item.State) && (item.Completion is null || new[] { "cli", "desktop", "vscode" }.All(surface => item.Completion.DeliveredTo.Contains(surface)))).ToList();
            foreach (var obsolete in finished.Take(Math.Max(0, finished.Count - MaximumFinishedKept)))
            {
                items.Remove(obsolete);
            }
            Save(conversationKey, items);
            return true;
        }
    }

    private static int InsertionIndex(List<QueuedTask> items, string? placement, string? movingId)
    {
        var value = placement?.Trim() ?? string.Empty;
        // "first" places the item before the earliest queued task, after any running or finished
        // entries ahead of it, or at the end when none is queued.
        if (string.Equals(value, "first", StringComparison.OrdinalIgnoreCase))
        {
            var activeIndex = items.FindIndex(item => item.State == "queued");
            return activeIndex < 0 ? items.Count : activeIndex;
        }

        // For "after:x" with queued anchor x at index 4, the result is 5. An unknown anchor, a
        // non-queued anchor or the item itself falls through to the end of the list.
        foreach (var (prefix, offset) in new[] { ("before:", 0), ("after:", 1) })
        {
            if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var anchor = value[prefix.Length..].Trim();
            var index = items.FindIndex(item => item.Id == anchor && item.Id != movingId && item.State == "queued");
            if (index >= 0)
            {
                return index + offset;
            }
        }

        return items.Count;
    }

    private List<QueuedTask> Items(string conversationKey)
    {
        var key = conversationKey.Trim();
        if (!_queues.TryGetValue(key, out var items))
        {
            // The list is cached after the first load, so later changes to the file are not read
            // again.
            items = Load(key);
            _queues[key] = items;
        }
        return items;
    }

    private string? File(string key)
    {
        // The file name is the hex SHA-256 of the lowercased key, which keeps any key usable as a
        // file name.
        return _directory is null
            ? null
            : Path.Combine(_directory, Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key.ToLowerInvariant()))) + ".json");
    }

    private bool Save(string conversationKey, List<QueuedTask> items)
    {
        var path = File(conversationKey.Trim());
        if (path is null)
        {
            return true;
        }

        try
        {
            Directory.CreateDirectory(_directory!);
            // Writing a temporary file and then moving it over the target means the file is
            // replaced by a complete write instead of being rewritten in place.
            var temporary = path + ".tmp";
            System.IO.File.WriteAllText(temporary, JsonSerializer.Serialize(items));
            System.IO.File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private List<QueuedTask> Load(string key)
    {
        var path = File(key);
        if (path is null || !System.IO.File.Exists(path))
        {
            return [];
        }

        try
        {
            // A JSON null document becomes an empty list.
            var items = JsonSerializer.Deserialize<List<QueuedTask>>(System.IO.File.ReadAllText(path)) ?? [];
            for (var index = 0; index < items.Count; index++)
            {
                // A foreground daemon restart cannot otherwise reclaim a lease owned by its previous worker instance.
                if (items[index] is { State: "running", BackgroundOwner: not null } item)
                {
                    items[index] = item with { State = "queued", ReadOnlyAccess = null, BackgroundOwner = null };
                }
            }
            return items;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable or corrupt file yields an empty list, which the next successful Save
            // writes over the file.
            return [];
        }
    }
}
