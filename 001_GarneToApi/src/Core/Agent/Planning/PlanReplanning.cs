/*
 * Reacts to an observation about a plan by mapping its reason onto one change: an inspection or
 * repair step is appended, an approval step is appended and the plan paused, or the whole plan is
 * blocked. Each path applies the change through PlanUpdateService, then writes a Recovery timeline
 * event and returns a decision whose flags tell the caller which change was made.
 */
namespace GarneTo.Api.Core.Agent.Planning;

/// <summary>
/// Replanned is true when a step was appended, RequiresApproval only for scope expansion, and
/// Blocked only for an impossible plan; Plan is the object fetched at the start of Replan, not a
/// fresh read after the change.
/// </summary>
public sealed record PlanReplanningDecision(
    bool Replanned,
    bool RequiresApproval,
    bool Blocked,
    string Message,
    AgentPlan Plan);

public sealed class PlanReplanningService
{
    private readonly PlanUpdateService _plans;
    private readonly Timeline.IAgentTimelineService _timeline;

    public PlanReplanningService(PlanUpdateService plans, Timeline.IAgentTimelineService timeline)
    {
        _plans = plans;
        _timeline = timeline;
    }

    public PlanReplanningDecision Replan(string planId, PlanReplanningObservation observation)
    {
        // An unknown plan id throws before any step or event is written.
        var plan = _plans.GetPlan(planId) ?? throw new InvalidOperationException($"Plan '{planId}' was not found.");
        // Build and test failures share one handler; a reason outside the listed values throws
        // ArgumentOutOfRangeException without changing the plan.
        return observation.Reason switch
        {
            PlanReplanningReason.ContextInsufficient => AddInspectionStep(plan, observation),
            PlanReplanningReason.BuildFailed or PlanReplanningReason.TestFailed => AddRepairStep(plan, observation),
            PlanReplanningReason.ScopeExpansionRequired => AddApprovalStep(plan, observation),
            PlanReplanningReason.Impossible => BlockPlan(plan, observation),
            _ => throw new ArgumentOutOfRangeException(nameof(observation), observation.Reason, "Unsupported replanning reason."),
        };
    }

    private PlanReplanningDecision AddInspectionStep(AgentPlan plan, PlanReplanningObservation observation)
    {
        var step = new AgentPlanStep
        {
            Title = "Inspect missing context",
            Description = observation.Message,
            TargetFiles = observation.AffectedFiles ?? Array.Empty<string>(),
            Validation = "Context is sufficient before implementation continues.",
        };
        _plans.AddStep(plan.Id, step);
        // The event is marked Blocked although the add succeeded; AddStep has already logged its
        // own plan.step.added event, so each replan yields two timeline entries.
        Record(plan, "plan.replanned.context", Timeline.AgentTimelineStatus.Blocked, step.Title, observation.Message, step);
        return new PlanReplanningDecision(true, false, false, observation.Message, plan);
    }

    private PlanReplanningDecision AddRepairStep(AgentPlan plan, PlanReplanningObservation observation)
    {
        var step = new AgentPlanStep
        {
            Title = observation.Reason == PlanReplanningReason.BuildFailed ? "Repair build failure" : "Repair test failure",
            Description = observation.Message,
            TargetFiles = observation.AffectedFiles ?? Array.Empty<string>(),
            Validation = "Validation command passes after repair.",
        };
        _plans.AddStep(plan.Id, step);
        Record(plan, "plan.replanned.repair", Timeline.AgentTimelineStatus.Blocked, step.Title, observation.Message, step);
        return new PlanReplanningDecision(true, false, false, observation.Message, plan);
    }

    private PlanReplanningDecision AddApprovalStep(AgentPlan plan, PlanReplanningObservation observation)
    {
        // Unlike the inspection and repair steps, this step is created already Blocked and carries
        // the observation message as its block reason.
        var step = new AgentPlanStep
        {
            Title = "Request approval for expanded scope",
            Description = observation.Message,
            Status = AgentPlanStepStatus.Blocked,
            TargetFiles = observation.AffectedFiles ?? Array.Empty<string>(),
            Validation = "User approval is captured before expanded-scope edits run.",
            BlockReason = observation.Message,
        };
        _plans.AddStep(plan.Id, step);
        // Adding and pausing are two separate Mutate calls, so the plan version rises by two and
        // the plan stays Paused until ResumePlan is called.
        _plans.PausePlan(plan.Id, observation.Message);
        Record(plan, "plan.replanned.approval", Timeline.AgentTimelineStatus.Blocked, step.Title, observation.Message, step);
        return new PlanReplanningDecision(true, true, false, observation.Message, plan);
    }

    private PlanReplanningDecision BlockPlan(AgentPlan plan, PlanReplanningObservation observation)
    {
        // BlockPlan sets the status to Blocked with the reason, records a plan.blocked event and
        // saves the plan.
        _plans.BlockPlan(plan.Id, observation.Message);
        Record(plan, "plan.replanned.blocked", Timeline.AgentTimelineStatus.Blocked, "Plan blocked", observation.Message);
        // Replanned is false because no step is added; only the Blocked flag is set.
        return new PlanReplanningDecision(false, false, true, observation.Message, plan);
    }

    /// <summary>
    /// Falls back to the plan id when the plan has no task id, so these events still group under a
    /// stable key; they are typed Recovery, while PlanUpdateService writes Stage events.
    /// </summary>
    private void Record(AgentPlan plan, string stage, Timeline.AgentTimelineStatus status, string title, string message, object? data = null)
    {
        _timeline.Record(new Timeline.AgentTimelineEvent
        {
            TaskId = string.IsNullOrWhiteSpace(plan.TaskId) ? plan.Id : plan.TaskId,
            Stage = stage,
            Type = Timeline.AgentTimelineEventType.Recovery,
            Status = status,
            Title = title,
            Message = message,
            Data = data,
        });
    }
}
