/*
 * Permission strings in resource:action form for tasks, repositories, policies, audit and billing;
 * being consts, their values compile into any assembly that uses them.
 */
namespace GarneTo.Api.Enterprise.Rbac;

public static class Permission
{
    public const string TaskCreate = "task:create";
    public const string TaskApprove = "task:approve";
    public const string TaskCancel = "task:cancel";
    public const string TaskRollback = "task:rollback";
    public const string RepoConnect = "repo:connect";
    public const string RepoWrite = "repo:write";
    public const string PolicyManage = "policy:manage";
    public const string AuditView = "audit:view";
    public const string BillingManage = "billing:manage";
}
