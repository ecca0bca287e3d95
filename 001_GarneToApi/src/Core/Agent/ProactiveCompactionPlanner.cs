/*
 * Decides from an InvestigationDispatchPlan and the iteration count whether to compact the prompt
 * before the next call, how strongly, and to what token budget.
 */
namespace GarneTo.Api.Core.Agent;

public sealed record ProactiveCompactionPlan
{
    /// <summary>
    /// Shared no-compaction result: ShouldCompact is false, the budget is 0 and the reason is
    /// empty.
    /// </summary>
    public static readonly ProactiveCompactionPlan None = new();

    public bool ShouldCompact { get; init; }

    public ProactiveCompactionSeverity Severity { get; init; }

    public int TargetTokenBudget { get; init; }

    public string Reason { get; init; } = string.Empty;
}

public static class ProactiveCompactionPlanner
{
    public const double IterationCompactionUtilizationFloor = 0.97;

    private static double CalculateWindowUtilization(
        InvestigationDispatchPlan dispatchPlan)
    {
        // A non-positive window counts as fully used instead of dividing by zero. The 800-token
        // slack is left out of the ratio.
        if (dispatchPlan.ModelContextWindowTokens <= 0)
        {
            return 1d;
        }

        var totalUsedWindow = dispatchPlan.EstimatedPromptTokens + dispatchPlan.ReservedCompletionTokens;
        return totalUsedWindow / (double)dispatchPlan.ModelContextWindowTokens;
    }

    public static ProactiveCompactionPlan Evaluate(
        InvestigationDispatchPlan dispatchPlan,
        int currentIteration,
        int maxIterationsBeforeCompaction = 3)
    {
        var utilization = CalculateWindowUtilization(dispatchPlan);

        // Iteration-driven compaction triggers only near the context ceiling (97%+).
        var proactiveIterationThreshold = currentIteration >= maxIterationsBeforeCompaction &&
            utilization >= IterationCompactionUtilizationFloor;

        // A plan that needs compaction or is unsafe triggers compaction at any iteration.
        var shouldCompact = dispatchPlan.RequiresCompaction || !dispatchPlan.DispatchSafe || proactiveIterationThreshold;

        if (!shouldCompact)
        {
            return ProactiveCompactionPlan.None;
        }

        // Aggressive only when dispatch is unsafe; compaction triggered by pressure or iteration
        // count is only Moderate.
        var severity = dispatchPlan.DispatchSafe
            ? ProactiveCompactionSeverity.Moderate
            : ProactiveCompactionSeverity.Aggressive;

        var windowAfterShellSlack = dispatchPlan.ModelContextWindowTokens - dispatchPlan.ReservedCompletionTokens - InvestigationDispatchPlanner.ResponseReserveTokens;
        // The target is 85% of the window left after the completion reserve and slack, truncated
        // and at least 1. For example, 65,536 − 14,736 − 800 = 50,000 gives 42,500.
        var targetBudget = (int)(windowAfterShellSlack * 0.85);

        // The reason prefers the dispatch failure name. Otherwise the iteration label, such as
        // IterationThreshold:4>=3, appears whenever the count is at or past the limit, even if
        // token pressure alone caused the compaction.
        return new ProactiveCompactionPlan
        {
            ShouldCompact = true,
            Severity = severity,
            TargetTokenBudget = Math.Max(1, targetBudget),
            Reason = dispatchPlan.FailureReason?.ToString() ?? (currentIteration >= maxIterationsBeforeCompaction ? $"IterationThreshold:{currentIteration}>={maxIterationsBeforeCompaction}" : "TokenPressure"),
        };
    }
}
