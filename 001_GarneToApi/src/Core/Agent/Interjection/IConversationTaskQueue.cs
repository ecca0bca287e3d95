namespace GarneTo.Api.Core.Agent.Interjection;

/// <summary>
/// The secretary-facing task queue: submit, reorder, cancel, persist. One
/// ordered sequence exists per conversation key.
/// </summary>
public interface IConversationTaskQueue
{
    /// <summary>The conversation's tasks in dock order.</summary>
    IReadOnlyList<QueuedTask> List(string conversationKey);

    /// <summary>
    /// Appends a new task in the <c>queued</c> state at
    /// <paramref name="placement"/>.
    /// </summary>
    QueuedTask Add(string conversationKey, string text, string placement);

    /// <summary>
    /// Moves the identified queued or running task to a placement boundary. False
    /// when the id is unknown.
    /// </summary>
    bool Move(string conversationKey, string id, string placement);

    /// <summary>Claims the earliest queued task for execution and marks it running.</summary>
    QueuedTask? StartNext(string conversationKey);

    /// <summary>
    /// Marks a queued or running task finished as
    /// <c>done</c>/<c>failed</c>/<c>cancelled</c>. False when the id is unknown.
    /// </summary>
    bool Finish(string conversationKey, string id, string state);

    /// <summary>Adds an independent queued read-only task without changing sequential ordering.</summary>
    public QueuedTask AddIndependentRead(
        string key, string text, string placement, QueuedReadOnlyAccess access) =>
        Add(key, text, placement);

    /// <summary>Claims an independent queued read-only task, skipping sequential work.</summary>
    public QueuedTask? TryStartIndependentRead(
        string key, string owner, Func<QueuedReadOnlyAccess, bool> eligible, int maximum = 3) => null;

    /// <summary>Returns an independent running read-only task to the queue.</summary>
    public bool DeferIndependentRead(string key, string id) => false;

    /// <summary>Finalizes an independent read-only task and stores its model-safe answer.</summary>
    public bool CompleteIndependentRead(string key, string id, string answer) => false;

    /// <summary>Records acknowledgement for one completion consumer.</summary>
    public bool AcknowledgeCompletion(string key, string id, string consumer) => false;
}
