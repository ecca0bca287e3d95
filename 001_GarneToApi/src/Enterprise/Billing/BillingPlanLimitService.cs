/*
 * Decides whether an organization may run a task, spend model tokens or connect a repository by
 * comparing its usage counters with a fixed table of limits for each billing tier. Accounts and
 * usage snapshots live in two in-memory dictionaries keyed by organization id, compared without
 * regard to case. Callers set an account with ConfigureAccount, ask a Can* method before acting,
 * and then call the matching Record* method afterwards, because the checks only read usage and
 * never add to it. Each check first returns an allowing decision when local mode is requested and
 * the account opts out of billing in that mode.
 */
namespace GarneTo.Api.Enterprise.Billing;

public sealed record PlanLimitDecision(
    bool Allowed,
    string Reason,
    BillingPlanTier Tier);

public sealed class BillingPlanLimitService
{
    /// <summary>
    /// Holds the limits for each tier. The Enterprise entry uses each type's MaxValue, so its count
    /// checks effectively never block. A tier value that is not a key here makes the Plans lookup
    /// in the checks throw KeyNotFoundException.
    /// </summary>
    public static readonly IReadOnlyDictionary<BillingPlanTier, BillingPlanLimits> Plans =
        new Dictionary<BillingPlanTier, BillingPlanLimits>
        {
            [BillingPlanTier.Free] = new()
            {
                Tier = BillingPlanTier.Free,
                MonthlyTaskCount = 25,
                MonthlyModelTokens = 250_000,
                MonthlyCloudWorkerMinutes = 60,
                RepositoryCount = 1,
                TeamMemberCount = 2,
                AuditRetention = TimeSpan.FromDays(7),
                AdvancedPolicyFeatures = false
            },
            [BillingPlanTier.Pro] = new()
            {
                Tier = BillingPlanTier.Pro,
                MonthlyTaskCount = 250,
                MonthlyModelTokens = 2_500_000,
                MonthlyCloudWorkerMinutes = 600,
                RepositoryCount = 5,
                TeamMemberCount = 5,
                AuditRetention = TimeSpan.FromDays(30),
                AdvancedPolicyFeatures = true
            },
            [BillingPlanTier.Team] = new()
            {
                Tier = BillingPlanTier.Team,
                MonthlyTaskCount = 2000,
                MonthlyModelTokens = 20_000_000,
                MonthlyCloudWorkerMinutes = 5000,
                RepositoryCount = 50,
                TeamMemberCount = 50,
                AuditRetention = TimeSpan.FromDays(180),
                AdvancedPolicyFeatures = true
            },
            [BillingPlanTier.Enterprise] = new()
            {
                Tier = BillingPlanTier.Enterprise,
                MonthlyTaskCount = int.MaxValue,
                MonthlyModelTokens = long.MaxValue,
                MonthlyCloudWorkerMinutes = int.MaxValue,
                RepositoryCount = int.MaxValue,
                TeamMemberCount = int.MaxValue,
                AuditRetention = TimeSpan.FromDays(3650),
                AdvancedPolicyFeatures = true
            }
        };

    private readonly Dictionary<string, OrganizationBillingAccount> _accounts =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, BillingUsageSnapshot> _usage =
        new(StringComparer.OrdinalIgnoreCase);

    public void ConfigureAccount(OrganizationBillingAccount account)
    {
        _accounts[account.OrganizationId] = account;
    }

    public BillingUsageSnapshot GetUsage(string organizationId)
    {
        // Creates and stores an empty snapshot on first use, so asking for the usage of an unknown
        // organization also registers it.
        if (!_usage.TryGetValue(organizationId, out var usage))
        {
            usage = new BillingUsageSnapshot
            {
                OrganizationId = organizationId
            };
            _usage[organizationId] = usage;
        }

        return usage;
    }

    public void RecordTask(string organizationId, long modelTokens = 0, int cloudWorkerMinutes = 0)
    {
        var usage = GetUsage(organizationId);
        // Every task adds one toward the task limit, while tokens and minutes add whatever the
        // caller passes, zero by default.
        usage.MonthlyTaskCount++;
        usage.MonthlyModelTokens += modelTokens;
        usage.MonthlyCloudWorkerMinutes += cloudWorkerMinutes;
    }

    public void RecordRepository(string organizationId)
    {
        var usage = GetUsage(organizationId);
        usage.RepositoryCount++;
    }

    public void RecordTeamMember(string organizationId)
    {
        var usage = GetUsage(organizationId);
        usage.TeamMemberCount++;
    }

    public PlanLimitDecision CanRunTask(string organizationId, bool localMode = false)
    {
        var account = GetAccount(organizationId);
        if (localMode && account.BillingDisabledForLocalMode)
        {
            return new PlanLimitDecision(
                true,
                "Billing limits are disabled for local-only mode.",
                account.Tier);
        }

        var plan = Plans[account.Tier];
        var usage = GetUsage(organizationId);

        // Uses >= because the count is of tasks already run: on Free, with a limit of 25, 24
        // recorded tasks still allow one more and 25 block.
        if (usage.MonthlyTaskCount >= plan.MonthlyTaskCount)
        {
            return new PlanLimitDecision(
                false,
                $"Monthly task limit reached for {account.Tier} plan.",
                account.Tier);
        }

        return new PlanLimitDecision(true, "Within monthly task limit.", account.Tier);
    }

    public PlanLimitDecision CanUseTokens(string organizationId, long additionalTokens, bool localMode = false)
    {
        var account = GetAccount(organizationId);
        if (localMode && account.BillingDisabledForLocalMode)
        {
            return new PlanLimitDecision(
                true,
                "Billing limits are disabled for local-only mode.",
                account.Tier);
        }

        var plan = Plans[account.Tier];
        var usage = GetUsage(organizationId);

        // Unlike the count checks, this adds the requested amount first and blocks only when the
        // sum goes past the limit. On Free, 240,000 used plus 10,000 requested reaches exactly
        // 250,000 and is allowed, while 10,001 is refused.
        if (usage.MonthlyModelTokens + additionalTokens > plan.MonthlyModelTokens)
        {
            return new PlanLimitDecision(
                false,
                $"Monthly token limit reached for {account.Tier} plan.",
                account.Tier);
        }

        return new PlanLimitDecision(true, "Within monthly token limit.", account.Tier);
    }

    public PlanLimitDecision CanConnectRepository(string organizationId, bool localMode = false)
    {
        var account = GetAccount(organizationId);
        if (localMode && account.BillingDisabledForLocalMode)
        {
            return new PlanLimitDecision(
                true,
                "Billing limits are disabled for local-only mode.",
                account.Tier);
        }

        var plan = Plans[account.Tier];
        var usage = GetUsage(organizationId);

        // Follows the same pattern as the task check: with Pro's limit of 5, a fifth repository is
        // allowed when 4 are recorded.
        if (usage.RepositoryCount >= plan.RepositoryCount)
        {
            return new PlanLimitDecision(
                false,
                $"Repository limit reached for {account.Tier} plan.",
                account.Tier);
        }

        return new PlanLimitDecision(true, "Within repository limit.", account.Tier);
    }

    private OrganizationBillingAccount GetAccount(string organizationId)
    {
        // An organization that was never configured gets a new account with the type's default
        // tier and settings. That account is not stored, so a later ConfigureAccount takes effect
        // at once.
        return _accounts.TryGetValue(organizationId, out var account)
            ? account
            : new OrganizationBillingAccount { OrganizationId = organizationId };
    }
}
