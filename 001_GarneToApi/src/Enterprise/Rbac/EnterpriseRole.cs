/*
 * Roles from Viewer up to Owner; Viewer is zero and the default value.
 */
namespace GarneTo.Api.Enterprise.Rbac;

public enum EnterpriseRole
{
    Viewer,
    Reviewer,
    Developer,
    BillingAdmin,
    Admin,
    Owner
}
