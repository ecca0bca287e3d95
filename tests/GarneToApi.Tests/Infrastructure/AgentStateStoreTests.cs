using GarneTo.Api.Core.Agent.Persistence;
using GarneTo.Api.Core.Agent.Runtime;
using GarneTo.Api.Infrastructure.Persistence;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.Infrastructure;

/// <summary>
/// Each test runs once per backend, so the file and SQLite stores are held to the same behaviour.
/// </summary>
public sealed class AgentStateStoreTests
{
    private static AgentPersistedState State(string task, string session, string summary)
        => new() { SessionState = new AgentSessionState { TaskId = task, SessionId = session }, FinalSummary = summary };

    public static TheoryData<string> Kinds => new() { "file", "sqlite" };

    [Theory]
    [MemberData(nameof(Kinds))]
    public async Task State_store_keeps_the_latest_state_per_task_and_lists_by_session(string kind)
    {
        var root = Path.Combine(Path.GetTempPath(), $"agent-state-{Guid.NewGuid():n}");
        Directory.CreateDirectory(root);
        // Pooling=False means no pooled SQLite connection keeps the database file open when the
        // directory is deleted at the end.
        IAgentStateStore store = kind == "file"
            ? new FileAgentStateStore(root)
            : new SqliteAgentStateStore(Options.Create(new AgentStateStoreOptions { ConnectionString = $"Data Source={Path.Combine(root, "s.db")};Pooling=False" }));

        await store.SaveAsync(State("t1", "s1", "first"));
        // A second save for "t1" replaces the first. Loading returns "second", and the task list
        // holds "t1" only once.
        await store.SaveAsync(State("t1", "s1", "second"));
        await store.SaveAsync(State("t2", "s2", "other"));

        Assert.Equal("second", (await store.LoadAsync("t1"))!.FinalSummary);
        Assert.Null(await store.LoadAsync("missing"));
        // Task ids come back one per task, in this order.
        Assert.Equal(["t1", "t2"], await store.ListTaskIdsAsync());
        Assert.Equal("other", Assert.Single(await store.ListBySessionIdAsync("s2")).FinalSummary);
        Directory.Delete(root, recursive: true);
    }
}
