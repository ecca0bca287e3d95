/*
 * Checks the per-conversation task queue. Placements such as "end", "first", "after:<id>" and
 * "before:<id>" decide where a task lands, and StartNext runs at most one task per conversation
 * key at a time. Move reorders only tasks that are still waiting. A queue built on a directory
 * reloads its order from disk. Each test builds a fresh queue, and the last one uses its own
 * temporary folder and deletes it afterwards.
 */
using GarneTo.Api.Core.Agent.Interjection;
using Xunit;

namespace GarneToApi.Tests.State;

public class ConversationTaskQueueTests
{
    /// <summary>
    /// Reduces the listed items to their texts so that a whole order can be compared in one
    /// assertion.
    /// </summary>
    private static string[] Texts(IConversationTaskQueue queue, string key) => queue.List(key).Select(item => item.Text).ToArray();

    [Fact]
    public void Placements_order_the_queue_and_tasks_start_in_that_order()
    {
        var queue = new ConversationTaskQueue();
        var a = queue.Add("c1", "a", "end");
        queue.Add("c1", "b", "end");
        queue.Add("c1", "first", "first");
        queue.Add("c1", "after a", $"after:{a.Id}");
        // An anchor id that is not in the queue does not fail the add; the expected order below
        // shows that the task goes to the end instead.
        queue.Add("c1", "unknown anchor", "before:q-missing");

        // Trace: "a" and "b" are appended, "first" goes to the front, "after a" lands right behind
        // "a", and the unknown anchor stays last.
        Assert.Equal(new[] { "first", "a", "after a", "b", "unknown anchor" }, Texts(queue, "c1"));

        var started = queue.StartNext("c1");
        Assert.Equal("first", started!.Text);
        // While "first" is running, a second StartNext returns null, so only one task runs per
        // conversation.
        Assert.Null(queue.StartNext("c1"));
        // Finishing the running task frees the slot, and the next waiting task, "a", starts.
        Assert.True(queue.Finish("c1", started.Id, QueuedTaskStates.Done));
        Assert.Equal("a", queue.StartNext("c1")!.Text);
        // Keys are kept apart, so a key that was never used lists nothing.
        Assert.Empty(queue.List("other"));
    }

    [Fact]
    public void First_goes_ahead_of_waiting_work_but_not_of_the_running_task()
    {
        var queue = new ConversationTaskQueue();
        queue.Add("c1", "running", "end");
        queue.Add("c1", "waiting", "end");
        queue.StartNext("c1");

        queue.Add("c1", "urgent", "first");

        // The running task keeps its place at the front; "first" only goes ahead of tasks that are
        // still queued.
        Assert.Equal(new[] { "running", "urgent", "waiting" }, Texts(queue, "c1"));
    }

    [Fact]
    public void Move_reorders_only_queued_tasks()
    {
        var queue = new ConversationTaskQueue();
        var running = queue.Add("c1", "running", "end");
        var x = queue.Add("c1", "x", "end");
        var y = queue.Add("c1", "y", "end");
        queue.StartNext("c1");

        Assert.True(queue.Move("c1", y.Id, $"before:{x.Id}"));
        Assert.Equal(new[] { "running", "y", "x" }, Texts(queue, "c1"));
        // A running task cannot be moved, an unknown id cannot be moved, and Finish refuses Queued
        // as a final state.
        Assert.False(queue.Move("c1", running.Id, "end"));
        Assert.False(queue.Move("c1", "q-missing", "first"));
        Assert.False(queue.Finish("c1", x.Id, QueuedTaskStates.Queued));
    }

    [Fact]
    public void The_order_survives_a_restart_and_a_lost_background_lease_returns_to_the_queue()
    {
        var directory = Path.Combine(Path.GetTempPath(), "garneto-queue-" + Guid.NewGuid().ToString("N"));
        try
        {
            var queue = new ConversationTaskQueue(directory);
            queue.Add("c1", "one", "end");
            // The independent read is placed first, with src/a.cs as its only allowed path;
            // TryStartIndependentRead then leases it to "owner-1" because the predicate accepts
            // every candidate.
            var read = queue.AddIndependentRead("c1", "read", "first", new QueuedReadOnlyAccess(new[] { "src/a.cs" }));
            var leased = queue.TryStartIndependentRead("c1", "owner-1", _ => true);
            Assert.Equal(read.Id, leased!.Id);

            // A second queue on the same directory plays the restart; it is built while the first
            // instance still holds the lease.
            var reloaded = new ConversationTaskQueue(directory);

            // The key is passed with spaces around it and still finds "c1", so the listing trims
            // the key.
            var items = reloaded.List(" c1 ");
            Assert.Equal(new[] { "read", "one" }, items.Select(item => item.Text));
            // After the reload, the leased read is back to Queued and has no background owner.
            Assert.Equal(QueuedTaskStates.Queued, items[0].State);
            Assert.Null(items[0].BackgroundOwner);
        }
        finally
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }
    }
}
