/*
 * Snake_case metric names, mostly rates and averages for tasks, patches, builds and commands, plus
 * token, cost and approval latency measures; as consts, their values are compiled into callers, so
 * a changed name reaches them only after a rebuild.
 */
namespace GarneTo.Api.Core.Observability.Metrics;

public static class MetricNames
{
    public const string TaskSuccessRate = "task_success_rate";
    public const string TaskRecoveryRate = "task_recovery_rate";
    public const string NoOpPatchRate = "no_op_patch_rate";
    public const string PatchFailureRate = "patch_failure_rate";
    public const string BuildFailureRecoveryRate = "build_failure_recovery_rate";
    public const string AverageAttemptsPerTask = "average_attempts_per_task";
    public const string AverageTaskDuration = "average_task_duration";
    public const string ModelTokensUsed = "model_tokens_used";
    public const string ModelCost = "model_cost";
    public const string CommandFailureRate = "command_failure_rate";
    public const string UserApprovalLatency = "user_approval_latency";
}
