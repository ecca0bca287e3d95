/*
 * Exercises the action gate that decides whether a tool action may run. Category settings can pass
 * an action at once. Otherwise the gate records a pending decision and waits for the user, whose
 * answer arrives through the decision coordinator. The gate, the coordinator and the tests share
 * the pending decisions, session grants, surface leases and a file-backed settings store. xUnit
 * creates a new instance for each test, so these are rebuilt per test, and Dispose deletes the
 * temporary folder. A taken lease lets the gate ask; with no surface expected, it refuses with
 * SurfaceUnavailable.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Infrastructure.Persistence;
using Xunit;

namespace GarneToApi.Tests.State;

public class ActionGateTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("garneto-gate-").FullName;
    private readonly PendingActionDecisions _pending = new();
    private readonly SessionGrantStore _grants = new();
    private readonly SurfaceLeaseRegistry _leases = new(TimeSpan.FromMinutes(5));
    private readonly FileApprovalSettingsStore _settings;
    /// <summary>
    /// Every stream event the gate emits, in order, for the event assertions.
    /// </summary>
    private readonly List<AgentStreamEvent> _events = new();

    public ActionGateTests()
    {
        _settings = new FileApprovalSettingsStore(Path.Combine(_root, "approvals.json"));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Each call builds a new gate over the same shared stores, so a grant recorded through one
    /// gate is seen by the next.
    /// </summary>
    private ActionGate Gate() => new(_settings, _grants, _pending, _leases);

    /// <summary>
    /// Sends one low-risk workspace action on src/a.cs for task-1. The event callback adds under a
    /// lock because the gate may emit from another thread while the test waits.
    /// </summary>
    private Task<ActionDecision> Request(ActionGate gate, string tool, ActionCategory category, string id) =>
        gate.RequestAsync(
            new ActionRequest
            {
                ActionId = id, TaskId = "task-1", ConversationId = "conv-1", Tool = tool,
                Parts = [new ActionPart(category, ActionScope.Workspace)], Targets = ["src/a.cs"], Risk = ActionRisk.Low
            },
            new AgentRequest { Input = "edit a.cs" },
            streamEvent => { lock (_events) _events.Add(streamEvent); return Task.CompletedTask; },
            CancellationToken.None);

    /// <summary>
    /// Polls until the gate has registered the pending decision, because a submit before that would
    /// have nothing to answer. It then submits with the feedback "not this file", which the refusal
    /// test expects back.
    /// </summary>
    private async Task<ActionDecision> Decide(string id, string decision, string grant = "once")
    {
        while (!_pending.TryGet(id, out _)) await Task.Delay(10);
        var submission = new ActionDecisionCoordinator(_pending, _grants, _settings).Submit("task-1", id, decision, grant, "not this file");
        Assert.NotNull(submission.Decision);
        return submission.Decision!;
    }

    [Fact]
    public async Task An_allowed_category_passes_without_asking()
    {
        var current = _settings.Get(null);
        // Saving needs the current version; the copy only turns on ReadFiles.
        _settings.Save(null, current.Version, current with { ReadFiles = true });

        var decision = await Request(Gate(), "read_file", ActionCategory.ReadFile, "a1");

        Assert.True(decision.Approved);
        // A pass without asking emits exactly one event.
        Assert.Equal("action_auto_approved", Assert.Single(_events).EventName);
    }

    [Fact]
    public async Task An_edit_waits_for_the_user_and_their_approval_lets_it_through()
    {
        _leases.Expect("task-1", interactiveSurfaceExpected: true);
        // Expecting an interactive surface and holding its lease means someone can answer, so the
        // gate waits instead of refusing.
        using var lease = _leases.Take("task-1");

        // Left unawaited, because the request blocks until Decide answers it.
        var waiting = Request(Gate(), "write_file", ActionCategory.WriteFile, "a2");
        await Decide("a2", "approve", "session");
        var decision = await waiting;

        Assert.True(decision.Approved);
        Assert.Contains(_events, e => e.EventName == "action_approval_required");
        Assert.Contains(_events, e => e.EventName == "grant_added");
        // The pending record is removed once it is decided.
        Assert.False(_pending.TryGet("a2", out _));
        // The session grant from the approval lets a later WriteFile action, through a different
        // tool, pass without asking.
        Assert.True((await Request(Gate(), "edit_file", ActionCategory.WriteFile, "a3")).Approved);
    }

    [Fact]
    public async Task A_refusal_stops_the_action_and_carries_the_users_reason()
    {
        _leases.Expect("task-1", interactiveSurfaceExpected: true);
        using var lease = _leases.Take("task-1");

        var waiting = Request(Gate(), "delete_file", ActionCategory.WriteFile, "a4");
        await Decide("a4", "deny");
        var decision = await waiting;

        Assert.False(decision.Approved);
        Assert.Equal("not this file", decision.Feedback);
        // The last event carries the deny decision.
        Assert.Equal("deny", _events.Last().ActionDecision!.Decision);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_push_the_catalog_declares_irreversible_stops_for_the_owner_under_autonomous_or_the_git_setting(bool autonomous)
    {
        // Git is allowed here, with or without Autonomous, yet the push still goes to the user.
        // With no surface expected, it is refused as SurfaceUnavailable.
        var current = _settings.Get(null);
        _settings.Save(null, current.Version, current with { Autonomous = autonomous, Git = true });
        _leases.Expect("task-1", interactiveSurfaceExpected: false);

        var decision = await Request(Gate(), "git_push", ActionCategory.Git, "a6");

        Assert.False(decision.Approved);
        Assert.Equal(ActionDecisionSource.SurfaceUnavailable, decision.Source);
    }

    [Fact]
    public void A_test_file_grant_covers_only_that_file_in_the_workspace()
    {
        // A grant is recorded from an approved decision for the task's own test file.
        var store = new TaskTestFileGrantStore();
        ActionRequest Write(string path) => new()
        {
            ActionId = "t1", TaskId = "task-1", Tool = "write_file", OwnTestFile = true,
            Parts = [new ActionPart(ActionCategory.WriteFile, ActionScope.Workspace)], Targets = [path], Risk = ActionRisk.Low
        };

        store.GrantIfApproved(Write("tests/a.cs"), new ActionDecision(true, ActionDecisionSource.User, null));

        // A leading ./ resolves to the granted file. A path that climbs out with ../ or one rooted
        // at / does not match.
        Assert.True(store.Allows(Write("./tests/a.cs")));
        Assert.False(store.Allows(Write("../tests/a.cs")));
        Assert.False(store.Allows(Write("/tests/a.cs")));
    }

    [Fact]
    public async Task With_no_one_to_ask_the_action_is_refused_at_once()
    {
        _leases.Expect("task-1", interactiveSurfaceExpected: false);
        var decision = await Request(Gate(), "write_file", ActionCategory.WriteFile, "a5");

        Assert.False(decision.Approved);
        Assert.Equal(ActionDecisionSource.SurfaceUnavailable, decision.Source);
    }
}
