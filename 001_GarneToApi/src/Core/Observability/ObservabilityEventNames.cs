/*
 * Dotted event names, mostly in area.subject.outcome form, for API requests, agent runs, LLM
 * calls, credit reservations and refunds, security logins, admin mutations and issues; as consts,
 * their values are compiled into callers.
 */
namespace GarneTo.Api.Core.Observability;

public static class ObservabilityEventNames
{
    public const string ApiRequestStarted = "api.request.started";
    public const string ApiRequestCompleted = "api.request.completed";
    public const string ApiRequestFailed = "api.request.failed";
    public const string AgentRunStarted = "agent.run.started";
    public const string AgentRunCompleted = "agent.run.completed";
    public const string AgentRunFailed = "agent.run.failed";
    public const string AgentRunCancelled = "agent.run.cancelled";
    public const string LlmCallStarted = "llm.call.started";
    public const string LlmCallSucceeded = "llm.call.succeeded";
    public const string LlmCallFailed = "llm.call.failed";
    public const string LlmCallTimedOut = "llm.call.timed_out";
    public const string CreditReservationCreated = "credit.reservation.created";
    public const string CreditUsageSettled = "credit.usage.settled";
    /// <summary>
    /// Constant name and value differ: the value ends in refund.created, not refunded.
    /// </summary>
    public const string CreditRefunded = "credit.refund.created";
    public const string SecurityLoginSucceeded = "security.login.succeeded";
    public const string SecurityLoginFailed = "security.login.failed";
    /// <summary>
    /// The value carries a completed suffix that the constant name lacks.
    /// </summary>
    public const string AdminMutation = "admin.mutation.completed";
    /// <summary>
    /// Only two segments, unlike the three-part names above it.
    /// </summary>
    public const string IssueDetected = "issue.detected";
}
