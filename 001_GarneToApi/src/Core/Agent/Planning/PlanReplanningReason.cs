/*
 * Reasons a plan is made again, such as a failed build or test.
 */
namespace GarneTo.Api.Core.Agent.Planning;

public enum PlanReplanningReason
{
    ContextInsufficient,
    BuildFailed,
    TestFailed,
    ScopeExpansionRequired,
    Impossible,
}
