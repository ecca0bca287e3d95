namespace GarneTo.Api.Core.Agent;

/// <summary>Event names of the final event an agent run's stream ends with.</summary>
public static class AgentOrchestrationEvents
{
    public const string Completed = "orchestration_completed";
    public const string Failed = "orchestration_failed";
}

/// <summary>The status a task's response reports once its approval has been handled.</summary>
public enum AgentTaskStatus
{
    Completed,
    Blocked
}
