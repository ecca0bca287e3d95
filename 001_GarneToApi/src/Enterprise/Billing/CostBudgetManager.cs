/*
 * Gates each model call against three spending budgets (per task, per user and per organization)
 * and chooses which model the call should use. Spend is kept as a growing in-memory list of usage
 * records, and every cost total is summed from the matching records when asked for; the user and
 * organization totals cover a rolling 31-day window. CheckBeforeModelCall only projects costs and
 * does not add to the list, so callers record actual spend afterwards with RecordUsage. Every
 * decision it returns, allowed or blocked, is also written to the agent timeline.
 */
using GarneTo.Api.Core.Agent.Timeline;

namespace GarneTo.Api.Enterprise.Billing;

/// <summary>
/// Holds the budget settings for one organization. An organization that was never configured gets
/// these defaults from GetConfiguration.
/// </summary>
public sealed class CostBudgetConfiguration
{
    public string OrganizationId { get; init; } = string.Empty;
    public double PerTaskBudgetUsd { get; init; } = 2.0;
    public double PerUserMonthlyBudgetUsd { get; init; } = 50.0;
    public double PerOrganizationMonthlyBudgetUsd { get; init; } = 250.0;
    /// <summary>
    /// Compared with the estimate for a single call, not with the running totals.
    /// </summary>
    public double ApprovalThresholdUsd { get; init; } = 1.50;
    public string PreferredModel { get; init; } = "balanced";
    public string BudgetModel { get; init; } = "economy";
}

public sealed record CostUsageRecord(
    string TaskId,
    string OrganizationId,
    string UserId,
    double CostUsd,
    string Source,
    DateTimeOffset CreatedAtUtc);

public sealed record CostBudgetDecision(
    bool Allowed,
    bool RequiresApproval,
    string SelectedModel,
    string Reason,
    double ProjectedTaskCostUsd,
    double ProjectedUserMonthCostUsd,
    double ProjectedOrganizationMonthCostUsd);

public sealed class CostBudgetManager
{
    private readonly IAgentTimelineService _timeline;
    private readonly Dictionary<string, CostBudgetConfiguration> _budgets =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly List<CostUsageRecord> _usage = [];

    public CostBudgetManager(IAgentTimelineService timeline)
    {
        _timeline = timeline;
    }

    public void Configure(CostBudgetConfiguration configuration)
    {
        _budgets[configuration.OrganizationId] = configuration;
    }

    public CostBudgetConfiguration GetConfiguration(string organizationId)
    {
        return _budgets.TryGetValue(organizationId, out var config)
            ? config
            : new CostBudgetConfiguration { OrganizationId = organizationId };
    }

    public CostBudgetDecision CheckBeforeModelCall(
        string taskId,
        string organizationId,
        string userId,
        double estimatedCostUsd,
        string requestedModel)
    {
        var config = GetConfiguration(organizationId);
        var taskCost = GetTaskCost(taskId);
        var userCost = GetUserMonthlyCost(organizationId, userId);
        var organizationCost = GetOrganizationMonthlyCost(organizationId);

        var projectedTaskCost = taskCost + estimatedCostUsd;
        var projectedUserCost = userCost + estimatedCostUsd;
        var projectedOrganizationCost = organizationCost + estimatedCostUsd;

        // The checks run in a fixed order (task, then user, then organization), and the first
        // breach decides. With the defaults, 1.20 already spent on a task plus an estimate of 0.90
        // gives 2.10, which is above 2.00, so the call is refused before the monthly budgets are
        // looked at.
        if (projectedTaskCost > config.PerTaskBudgetUsd)
        {
            // A task-budget breach is refused with RequiresApproval false. The user and
            // organization breaches below set it to true, so only the monthly overruns carry the
            // approval flag.
            return RecordDecision(taskId, new CostBudgetDecision(
                false,
                false,
                config.BudgetModel,
                $"Estimated task cost {projectedTaskCost:0.00} exceeds task budget {config.PerTaskBudgetUsd:0.00}.",
                projectedTaskCost,
                projectedUserCost,
                projectedOrganizationCost));
        }

        if (projectedUserCost > config.PerUserMonthlyBudgetUsd)
        {
            return RecordDecision(taskId, new CostBudgetDecision(
                false,
                true,
                config.BudgetModel,
                $"Estimated user monthly cost {projectedUserCost:0.00} exceeds user budget {config.PerUserMonthlyBudgetUsd:0.00}.",
                projectedTaskCost,
                projectedUserCost,
                projectedOrganizationCost));
        }

        if (projectedOrganizationCost > config.PerOrganizationMonthlyBudgetUsd)
        {
            return RecordDecision(taskId, new CostBudgetDecision(
                false,
                true,
                config.BudgetModel,
                $"Estimated organization monthly cost {projectedOrganizationCost:0.00} exceeds organization budget {config.PerOrganizationMonthlyBudgetUsd:0.00}.",
                projectedTaskCost,
                projectedUserCost,
                projectedOrganizationCost));
        }

        // Uses >=, so with the default threshold an estimate of exactly 1.50 needs approval and
        // switches to the budget model, whatever was requested. An estimate of 0.40 keeps the
        // requested model, or the preferred one when the request is blank.
        var requiresApproval = estimatedCostUsd >= config.ApprovalThresholdUsd;
        var selectedModel = requiresApproval
            ? config.BudgetModel
            : FirstNonEmpty(requestedModel, config.PreferredModel);

        return RecordDecision(taskId, new CostBudgetDecision(
            true,
            requiresApproval,
            selectedModel,
            requiresApproval
                ? "Model call is within budget but requires cost approval."
                : "Model call is within budget.",
            projectedTaskCost,
            projectedUserCost,
            projectedOrganizationCost));
    }

    public void RecordUsage(
        string taskId,
        string organizationId,
        string userId,
        double costUsd,
        string source)
    {
        // Stamps the record with the current UTC time, which decides whether it falls inside the
        // 31-day window used by the monthly totals.
        _usage.Add(new CostUsageRecord(
            taskId,
            organizationId,
            userId,
            costUsd,
            source,
            DateTimeOffset.UtcNow));
    }

    public double GetTaskCost(string taskId)
    {
        // Task totals have no time window, so all spend ever recorded under a task id counts
        // against the per-task budget.
        return _usage
            .Where(record => string.Equals(record.TaskId, taskId, StringComparison.OrdinalIgnoreCase))
            .Sum(record => record.CostUsd);
    }

    public double GetUserMonthlyCost(string organizationId, string userId)
    {
        // Looks back a rolling 31 days from now rather than over a calendar month, so older
        // records stop counting.
        var cutoff = DateTimeOffset.UtcNow.AddDays(-31);

        return _usage
            .Where(record =>
                record.CreatedAtUtc >= cutoff &&
                string.Equals(record.OrganizationId, organizationId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(record.UserId, userId, StringComparison.OrdinalIgnoreCase))
            .Sum(record => record.CostUsd);
    }

    public double GetOrganizationMonthlyCost(string organizationId)
    {
        var cutoff = DateTimeOffset.UtcNow.AddDays(-31);

        return _usage
            .Where(record =>
                record.CreatedAtUtc >= cutoff &&
                string.Equals(record.OrganizationId, organizationId, StringComparison.OrdinalIgnoreCase))
            .Sum(record => record.CostUsd);
    }

    private CostBudgetDecision RecordDecision(string taskId, CostBudgetDecision decision)
    {
        // Passes the whole decision as Data, so timeline readers see the projected costs and the
        // selected model alongside the reason.
        _timeline.Record(new AgentTimelineEvent
        {
            TaskId = taskId,
            Stage = decision.Allowed ? "budget.allowed" : "budget.blocked",
            Type = AgentTimelineEventType.Observation,
            Status = decision.Allowed ? AgentTimelineStatus.Succeeded : AgentTimelineStatus.Blocked,
            Title = decision.Allowed ? "Budget check passed" : "Budget check blocked model call",
            Message = decision.Reason,
            Data = decision
        });

        return decision;
    }

    private static string FirstNonEmpty(params string[] values)
    {
        // Returns the first value that is neither null nor whitespace, or the empty string when
        // there is none.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }
}
