using GarneTo.Api.Core.Agent.ActionAwareness;

namespace GarneTo.Api.Core.Agent.Runtime;

/// <summary>
/// The runtime state of one agent task: what it is for, what it may touch, and what happened so far.
/// </summary>
public sealed class AgentSessionState
{
    public string TaskId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public string Objective { get; set; } = string.Empty;
    public string? TenantId { get; set; }
    public string? OrganizationId { get; set; }
    public string? UserId { get; set; }
    public AgentRuntimeStatus Status { get; set; } = AgentRuntimeStatus.Created;
    /// <summary>Empty means no scope was approved up front.</summary>
    public List<string> ApprovedScope { get; set; } = new();
    public List<AgentAttempt> Attempts { get; set; } = new();
    public List<AgentObservation> Observations { get; set; } = new();
    public List<AgentActionExecutionResult> ActionResults { get; set; } = new();
    public List<AgentVerificationResult> VerificationResults { get; set; } = new();
    public AgentActionAwarenessState? AwarenessState { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    public bool IsTerminal => Status is not (AgentRuntimeStatus.Created or AgentRuntimeStatus.Running);
}

/// <summary>One action the runtime tried, and how it went.</summary>
public sealed class AgentAttempt
{
    public AgentNextActionType Action { get; set; }
    public string? TargetPath { get; set; }
    public bool Succeeded { get; set; }
    public string? FailureReason { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Something the runtime noticed while working (a warning, an answer, a skipped file).</summary>
public sealed class AgentObservation
{
    public string Type { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>A decision the runtime may carry out: one of <see cref="AgentNextActionType"/>.</summary>
public sealed class AgentDecision
{
    public AgentNextActionType NextAction { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string UserVisibleMessage { get; set; } = string.Empty;
    public string? TargetPath { get; set; }
    public string? RequiredTool { get; set; }
    public string? RequiredCommand { get; set; }
    public IReadOnlyList<string> Constraints { get; set; } = Array.Empty<string>();
}

/// <summary>Whether a decision may be carried out; when not, why, and the decision to take instead.</summary>
public sealed class AgentDecisionResult
{
    public bool IsValid { get; init; }
    public string? RejectionReason { get; init; }
    public AgentDecision Decision { get; init; } = new();

    public static AgentDecisionResult Accept(AgentDecision decision) => new() { IsValid = true, Decision = decision };

    /// <summary>A refused decision falls back to stopping blocked, with the reason shown to the user.</summary>
    public static AgentDecisionResult Reject(string reason) => new()
    {
        IsValid = false,
        RejectionReason = reason,
        Decision = new AgentDecision { NextAction = AgentNextActionType.StopBlocked, Reason = reason, UserVisibleMessage = reason }
    };
}
