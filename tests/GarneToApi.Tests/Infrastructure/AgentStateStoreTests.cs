/*
 * Checks that agent persistence survives a reload: the task state store under both the file and
 * SQLite backends, memory facts across a restart of the memory service, and a blocked plan across
 * a fresh plan store. Each test works in its own temporary directory or file and removes it at the
 * end. Each test reopens the store rather than reusing the one that wrote, so the assertions read
 * what was persisted.
 */
using GarneTo.Api.Core.Agent.Memory;
using GarneTo.Api.Core.Agent.Persistence;
using GarneTo.Api.Core.Agent.Planning;
using GarneTo.Api.Core.Agent.Runtime;
using GarneTo.Api.Core.Agent.Timeline;
using GarneTo.Api.Infrastructure.Persistence;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.Infrastructure;

public sealed class AgentStateStoreTests
{
    /// <summary>
    /// Builds the smallest state the store needs: a session state carrying the task and session
    /// ids, plus a summary the assertions use to tell saves apart.
    /// </summary>
    private static AgentPersistedState State(string task, string session, string summary)
        => new() { SessionState = new AgentSessionState { TaskId = task, SessionId = session }, FinalSummary = summary };

    /// <summary>
    /// Feeds the theory once per backend, so both store implementations must give the same answers.
    /// </summary>
    public static TheoryData<string> Kinds => new() { "file", "sqlite" };

    [Theory]
    [MemberData(nameof(Kinds))]
    public async Task State_store_keeps_the_latest_state_per_task_and_lists_by_session(string kind)
    {
        var root = Path.Combine(Path.GetTempPath(), $"agent-state-{Guid.NewGuid():n}");
        Directory.CreateDirectory(root);
        // Pooling=False keeps no pooled SQLite connection open on s.db, so the final
        // Directory.Delete can remove the folder.
        IAgentStateStore store = kind == "file"
            ? new FileAgentStateStore(root)
            : new SqliteAgentStateStore(Options.Create(new AgentStateStoreOptions { ConnectionString = $"Data Source={Path.Combine(root, "s.db")};Pooling=False" }));

        await store.SaveAsync(State("t1", "s1", "first"));
        // A second save for t1 must replace the first, not add a row: the load below expects
        // "second", and the task list holds t1 once.
        await store.SaveAsync(State("t1", "s1", "second"));
        await store.SaveAsync(State("t2", "s2", "other"));

        Assert.Equal("second", (await store.LoadAsync("t1"))!.FinalSummary);
        Assert.Null(await store.LoadAsync("missing"));
        // Expects one id per task, in t1, t2 order.
        Assert.Equal(["t1", "t2"], await store.ListTaskIdsAsync());
        Assert.Equal("other", Assert.Single(await store.ListBySessionIdAsync("s2")).FinalSummary);
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public void A_restart_drops_expired_facts_only_of_auto_evicted_categories()
    {
        var path = Path.Combine(Path.GetTempPath(), $"agent-memory-{Guid.NewGuid():n}.json");
        // Each call builds a new store over the same JSON path, so every Save and LoadAll goes
        // through the file as a fresh process would.
        FileAgentMemoryStore Store() => new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["AgentMemory:Path"] = path }).Build(), NullLogger<FileAgentMemoryStore>.Instance);
        var old = DateTime.UtcNow.AddDays(-10);
        Store().Save(new AgentMemoryFact { Key = "file_location:entry", Category = AgentMemoryCategories.FileLocation, CreatedAt = old });
        Store().Save(new AgentMemoryFact { Key = "general:note", Category = AgentMemoryCategories.General, CreatedAt = old });

        // Constructing the memory service over the store is the restart. By then the ten-day-old
        // General fact is expected to be gone and the FileLocation fact kept.
        using var restarted = new AgentMemoryService(NullLogger<AgentMemoryService>.Instance, store: Store());

        Assert.Equal("file_location:entry", Assert.Single(Store().LoadAll()).Key);
        File.Delete(path);
    }

    [Fact]
    public void A_plan_blocked_as_impossible_is_still_blocked_after_a_restart()
    {
        var root = Directory.CreateTempSubdirectory("agent-plans-").FullName;
        AgentPlanStore Store() => new(new HostingEnvironment { ContentRootPath = root }, NullLogger<AgentPlanStore>.Instance);
        var plans = new PlanUpdateService(new AgentTimelineService(), Store());
        var plan = plans.CreatePlan("task-1", "Make add subtract", []);

        // An Impossible observation should block the plan, with the observation's text as the
        // reason.
        new PlanReplanningService(plans, new AgentTimelineService()).Replan(plan.Id, new PlanReplanningObservation(PlanReplanningReason.Impossible, "cannot be done", null));

        // Reads through a new store, so the blocked status must have been written and not just
        // held in memory.
        var reloaded = Store().TryGet(plan.Id)!;
        Assert.Equal((AgentPlanStatus.Blocked, "cannot be done"), (reloaded.Status, reloaded.BlockReason));
        Directory.Delete(root, recursive: true);
    }
}
