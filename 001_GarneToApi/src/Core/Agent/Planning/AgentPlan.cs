/*
 * Holds a plan as an objective plus an ordered list of steps. Each step carries its own status,
 * timestamps and block reason. Identity fields are init-only, while status, version, current step,
 * timestamps and recommendations are settable so the plan can be updated in place and saved again.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Core.Agent.Planning;

public sealed class AgentPlan
{
    /// <summary>
    /// Defaults to a new GUID in "N" format, which is 32 hex digits with no hyphens. AgentPlanStore
    /// uses this id as the plan's file name.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    public string TaskId { get; init; } = string.Empty;

    public string SessionId { get; init; } = string.Empty;

    public string WorkspaceRoot { get; init; } = string.Empty;

    public string Objective { get; init; } = string.Empty;

    public List<AgentPlanStep> Steps { get; init; } = [];

    /// <summary>
    /// Excluded from JSON so the steps are written only once, under Steps. It returns the same
    /// list, so readers see later changes to Steps.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<AgentPlanStep> RenderableSteps => Steps;

    public AgentPlanStatus Status { get; set; }

    public int Version { get; set; } = 1;

    public string? CurrentStepId { get; set; }

    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public string? BlockReason { get; set; }

    public string? NextRecommendedAction { get; set; }
}

public sealed class AgentPlanStep
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    public string Title { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public IReadOnlyList<string> TargetFiles { get; init; } = [];

    public string? Validation { get; init; }

    public AgentPlanStepStatus Status { get; set; }

    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public string? BlockReason { get; set; }
}
