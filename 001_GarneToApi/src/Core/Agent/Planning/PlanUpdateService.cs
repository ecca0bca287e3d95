/*
 * Manages agent plans: it creates them, moves them between Draft, Running, Paused, Blocked,
 * Cancelled and Completed, and advances their steps. Every change after creation goes through
 * Mutate, which loads the plan from the store, applies the edit under a lock on the plan object,
 * bumps its version and timestamp and saves it back. All operations but SetNextRecommendedAction
 * also write a Stage timeline event. Without an injected store, plans live in an in-memory store
 * held by this instance.
 */
namespace GarneTo.Api.Core.Agent.Planning;

public sealed class PlanUpdateService
{
    private readonly IAgentPlanStore _store;
    private readonly Timeline.IAgentTimelineService _timeline;

    public PlanUpdateService(Timeline.IAgentTimelineService timeline, IAgentPlanStore? store = null)
    {
        _timeline = timeline;
        _store = store ?? new InMemoryAgentPlanStore();
    }

    public AgentPlan CreatePlan(
        string taskId,
        string objective,
        IEnumerable<AgentPlanStep> steps,
        string? sessionId = null,
        string? workspaceRoot = null)
    {
        // Plans start in Draft; the step sequence is copied into a new list, while the step
        // objects themselves are shared with the caller.
        var plan = new AgentPlan
        {
            TaskId = taskId,
            SessionId = sessionId ?? string.Empty,
            WorkspaceRoot = workspaceRoot ?? string.Empty,
            Objective = objective,
            Status = AgentPlanStatus.Draft,
            Steps = steps.ToList(),
        };
        // The current step is the first step, or null for an empty plan; creation does not go
        // through Mutate, so Version keeps the plan's initial value.
        plan.CurrentStepId = plan.Steps.FirstOrDefault()?.Id;
        _store.Save(plan);
        Record(plan, "plan.created", Timeline.AgentTimelineStatus.Succeeded, "Plan created", $"{plan.Steps.Count} step(s) prepared.");
        return plan;
    }

    public AgentPlan? GetPlan(string planId) => _store.TryGet(planId);

    public AgentPlan? GetLatestForSession(string sessionId, string workspaceRoot = "") =>
        _store.TryGetLatestBySession(sessionId, workspaceRoot);

    public AgentPlan StartPlan(string planId) => Mutate(planId, plan =>
    {
        plan.Status = AgentPlanStatus.Running;
        // Prefers the recorded current step and falls back to the first Pending one; if neither
        // exists, the plan still becomes Running with no step started, and the event message uses
        // the objective.
        var current = plan.Steps.FirstOrDefault(step => step.Id == plan.CurrentStepId)
            ?? plan.Steps.FirstOrDefault(step => step.Status == AgentPlanStepStatus.Pending);
        if (current is not null)
        {
            current.Status = AgentPlanStepStatus.Running;
            current.UpdatedAtUtc = DateTimeOffset.UtcNow;
            plan.CurrentStepId = current.Id;
        }

        Record(plan, "plan.started", Timeline.AgentTimelineStatus.Running, "Plan started", current?.Title ?? plan.Objective);
    });

    public AgentPlan PausePlan(string planId, string? reason) => Mutate(planId, plan =>
    {
        plan.Status = AgentPlanStatus.Paused;
        plan.BlockReason = reason;
        Record(plan, "plan.paused", Timeline.AgentTimelineStatus.Blocked, "Plan paused", reason);
    });

    public AgentPlan BlockPlan(string planId, string? reason) => Mutate(planId, plan =>
    {
        plan.Status = AgentPlanStatus.Blocked;
        plan.BlockReason = reason;
        Record(plan, "plan.blocked", Timeline.AgentTimelineStatus.Blocked, "Plan blocked", reason);
    });

    /// <summary>
    /// Resuming clears only the plan's block reason; step statuses stay as they are, so a step set
    /// Blocked by BlockStep remains Blocked.
    /// </summary>
    public AgentPlan ResumePlan(string planId) => Mutate(planId, plan =>
    {
        plan.Status = AgentPlanStatus.Running;
        plan.BlockReason = null;
        Record(plan, "plan.resumed", Timeline.AgentTimelineStatus.Running, "Plan resumed", plan.Objective);
    });

    public AgentPlan CancelPlan(string planId, string? reason) => Mutate(planId, plan =>
    {
        plan.Status = AgentPlanStatus.Cancelled;
        plan.BlockReason = reason;
        Record(plan, "plan.cancelled", Timeline.AgentTimelineStatus.Cancelled, "Plan cancelled", reason);
    });

    public AgentPlan CompleteStep(string planId, string stepId, string? evidence) =>
        UpdateStep(planId, stepId, AgentPlanStepStatus.Completed, evidence);

    public AgentPlan FailStep(string planId, string stepId, string? reason) =>
        UpdateStep(planId, stepId, AgentPlanStepStatus.Failed, reason);

    /// <summary>
    /// Unlike UpdateStep, this leaves the current step pointer unchanged and blocks the whole plan
    /// as well as the step.
    /// </summary>
    public AgentPlan BlockStep(string planId, string stepId, string reason) => Mutate(planId, plan =>
    {
        var step = RequireStep(plan, stepId);
        step.Status = AgentPlanStepStatus.Blocked;
        step.BlockReason = reason;
        step.UpdatedAtUtc = DateTimeOffset.UtcNow;
        plan.Status = AgentPlanStatus.Blocked;
        plan.BlockReason = reason;
        Record(plan, "plan.step.blocked", Timeline.AgentTimelineStatus.Blocked, step.Title, reason, step);
    });

    /// <summary>
    /// The only mutation that records no timeline event; it still bumps Version and saves.
    /// </summary>
    public AgentPlan SetNextRecommendedAction(string planId, string? nextAction) => Mutate(planId, plan =>
    {
        plan.NextRecommendedAction = nextAction;
    });

    /// <summary>
    /// The step is appended after any existing steps and its status is left as given; it becomes
    /// current only when the plan has no current step.
    /// </summary>
    public AgentPlan AddStep(string planId, AgentPlanStep step) => Mutate(planId, plan =>
    {
        plan.Steps.Add(step);
        if (string.IsNullOrWhiteSpace(plan.CurrentStepId))
        {
            plan.CurrentStepId = step.Id;
        }

        Record(plan, "plan.step.added", Timeline.AgentTimelineStatus.Succeeded, step.Title, step.Description, step);
    });

    /// <summary>
    /// The message is kept as the block reason only for blocked or failed steps; completion
    /// evidence appears only in the timeline message.
    /// </summary>
    private AgentPlan UpdateStep(string planId, string stepId, AgentPlanStepStatus status, string? message) => Mutate(planId, plan =>
    {
        var step = RequireStep(plan, stepId);
        step.Status = status;
        step.BlockReason = status is AgentPlanStepStatus.Blocked or AgentPlanStepStatus.Failed ? message : null;
        step.UpdatedAtUtc = DateTimeOffset.UtcNow;

        // The next step is the first Pending one in list order, not the one after the updated
        // step. Example: with A Running, B Pending, C Pending, completing A makes B current, and B
        // is started only if the plan is Running; otherwise it stays Pending.
        var next = plan.Steps.FirstOrDefault(candidate => candidate.Status == AgentPlanStepStatus.Pending);
        plan.CurrentStepId = next?.Id;
        if (next is not null && plan.Status == AgentPlanStatus.Running)
        {
            next.Status = AgentPlanStepStatus.Running;
            next.UpdatedAtUtc = DateTimeOffset.UtcNow;
        }
        else if (next is null)
        {
            // With no Pending step left, the plan completes only if every step is Completed; a
            // Failed or Blocked step leaves the plan status unchanged with no current step.
            var allDone = plan.Steps.All(candidate => candidate.Status == AgentPlanStepStatus.Completed);
            if (allDone)
            {
                plan.Status = AgentPlanStatus.Completed;
            }
        }

        // Failures are logged as Blocked; the stage comes from the enum name, so Failed gives
        // plan.step.failed.
        var timelineStatus = status == AgentPlanStepStatus.Completed
            ? Timeline.AgentTimelineStatus.Succeeded
            : Timeline.AgentTimelineStatus.Blocked;
        Record(plan, $"plan.step.{status.ToString().ToLowerInvariant()}", timelineStatus, step.Title, message, step);
    });

    private AgentPlan Mutate(string planId, Action<AgentPlan> update)
    {
        var plan = _store.TryGet(planId) ?? throw new InvalidOperationException($"Plan '{planId}' was not found.");
        // The lock is on the object the store returned, so calls that receive the same instance
        // apply their edits one at a time. If update throws, the version bump and save are
        // skipped, but changes it already made to the object remain.
        lock (plan)
        {
            update(plan);
            plan.Version++;
            plan.UpdatedAtUtc = DateTimeOffset.UtcNow;
            _store.Save(plan);
            return plan;
        }
    }

    /// <summary>
    /// Step ids match case-insensitively here, while StartPlan's current-step lookup uses ordinal
    /// equality.
    /// </summary>
    private static AgentPlanStep RequireStep(AgentPlan plan, string stepId) =>
        plan.Steps.FirstOrDefault(step => string.Equals(step.Id, stepId, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException($"Plan step '{stepId}' was not found.");

    /// <summary>
    /// The default data is captured inside update, before Mutate increments Version, so the version
    /// recorded in the event is one lower than the version saved.
    /// </summary>
    private void Record(AgentPlan plan, string stage, Timeline.AgentTimelineStatus status, string title, string? message, object? data = null)
    {
        _timeline.Record(new Timeline.AgentTimelineEvent
        {
            TaskId = string.IsNullOrWhiteSpace(plan.TaskId) ? plan.Id : plan.TaskId,
            Stage = stage,
            Type = Timeline.AgentTimelineEventType.Stage,
            Status = status,
            Title = title,
            Message = message,
            Data = data ?? new { planId = plan.Id, plan.Status, plan.CurrentStepId, plan.Version },
        });
    }
}
