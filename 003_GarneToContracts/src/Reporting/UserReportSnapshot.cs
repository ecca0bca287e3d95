namespace GarneTo.Contracts.Reporting;

/// <summary>
/// A redacted, size-bounded view of one task's progress, attached to a user report.
/// </summary>
public sealed record UserReportSnapshot
{
    public string TaskId { get; init; } = string.Empty;
    public string? SessionId { get; init; }
    public string? RunId { get; init; }
    public string TaskType { get; init; } = string.Empty;
    public string AgentMode { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string? CurrentStep { get; init; }
    public int Progress { get; init; }
    public string? FailureType { get; init; }
    public string? FailureMessage { get; set; }
    public UserReportPendingApproval? PendingApproval { get; init; }
    public long SecondsSinceLastEvent { get; init; }
    public long? SecondsSinceLastModelCall { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public long ElapsedSeconds { get; init; }
    public IReadOnlyList<UserReportModelUsage>? Models { get; init; }
    public IReadOnlyList<UserReportEvent> Events { get; init; } = Array.Empty<UserReportEvent>();
    public bool Truncated { get; init; }
}

/// <summary>The approval a task was waiting on when the report was taken.</summary>
public sealed record UserReportPendingApproval;
