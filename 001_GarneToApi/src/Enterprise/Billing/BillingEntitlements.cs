/*
 * Plain data holders for billing: the limits that belong to a plan tier, an organization's current
 * tier with a local-mode billing switch, and an organization's usage counters, whose fields pair
 * with the limit fields.
 */
namespace GarneTo.Api.Enterprise.Billing;

public sealed class BillingPlanLimits
{
    public BillingPlanTier Tier { get; init; }
    public int MonthlyTaskCount { get; init; }
    public long MonthlyModelTokens { get; init; }
    public int MonthlyCloudWorkerMinutes { get; init; }
    public int RepositoryCount { get; init; }
    public int TeamMemberCount { get; init; }
    public TimeSpan AuditRetention { get; init; }
    public bool AdvancedPolicyFeatures { get; init; }
}

public sealed class OrganizationBillingAccount
{
    public string OrganizationId { get; init; } = string.Empty;
    public BillingPlanTier Tier { get; set; }
    public bool BillingDisabledForLocalMode { get; set; }
}

public sealed class BillingUsageSnapshot
{
    public string OrganizationId { get; init; } = string.Empty;
    /// <summary>
    /// Counters have setters, unlike the init-only limits, so one snapshot instance can be updated
    /// in place as usage grows.
    /// </summary>
    public int MonthlyTaskCount { get; set; }
    public long MonthlyModelTokens { get; set; }
    public int MonthlyCloudWorkerMinutes { get; set; }
    public int RepositoryCount { get; set; }
    public int TeamMemberCount { get; set; }
}
