/*
 * Billing tiers from Free to Enterprise; Free is zero, the default value.
 */
namespace GarneTo.Api.Enterprise.Billing;

public enum BillingPlanTier
{
    Free,
    Pro,
    Team,
    Enterprise
}
