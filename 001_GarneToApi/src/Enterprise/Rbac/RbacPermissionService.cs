/*
 * Grants role-based permissions from a fixed static matrix that maps roles to permission names.
 * Authorize returns a decision with a reason, and Ensure turns a denial into an
 * UnauthorizedAccessException. Both skip the matrix when a local bypass is requested.
 */
namespace GarneTo.Api.Enterprise.Rbac;

public sealed record PermissionDecision(bool Allowed, string Reason);

public sealed class RbacPermissionService
{
    /// <summary>
    /// Owner holds all nine permissions, and it shares billing:manage only with BillingAdmin. A
    /// role missing from the matrix is denied everything.
    /// </summary>
    private static readonly IReadOnlyDictionary<EnterpriseRole, IReadOnlySet<string>> Matrix =
        new Dictionary<EnterpriseRole, IReadOnlySet<string>>
        {
            [EnterpriseRole.Owner] = All(),
            [EnterpriseRole.Admin] = Set("task:create", "task:approve", "task:cancel", "task:rollback", "repo:connect", "repo:write", "policy:manage", "audit:view"),
            [EnterpriseRole.Developer] = Set("task:create", "task:cancel", "repo:write"),
            [EnterpriseRole.Reviewer] = Set("task:approve", "audit:view"),
            [EnterpriseRole.Viewer] = Set("audit:view"),
            [EnterpriseRole.BillingAdmin] = Set("billing:manage", "audit:view")
        };

    public PermissionDecision Authorize(EnterpriseRole role, string permission, bool localBypass = false)
    {
        // The bypass is checked first, so it allows any permission for any role, even a role that
        // is not in the matrix.
        if (localBypass)
        {
            return new PermissionDecision(true, "Allowed by local policy bypass.");
        }

        if (!Matrix.TryGetValue(role, out var permissions) || !permissions.Contains(permission))
        {
            return new PermissionDecision(false, $"Role '{role}' does not grant '{permission}'.");
        }

        return new PermissionDecision(true, "Allowed.");
    }

    public void Ensure(EnterpriseRole role, string permission, bool localBypass = false)
    {
        var decision = Authorize(role, permission, localBypass);
        if (!decision.Allowed)
        {
            throw new UnauthorizedAccessException(decision.Reason);
        }
    }

    private static IReadOnlySet<string> All() => Set(
        "task:create", "task:approve", "task:cancel", "task:rollback", "repo:connect", "repo:write", "policy:manage", "audit:view", "billing:manage");

    /// <summary>
    /// Lookups ignore case, so "TASK:CREATE" matches "task:create".
    /// </summary>
    private static IReadOnlySet<string> Set(params string[] permissions) => new HashSet<string>(permissions, StringComparer.OrdinalIgnoreCase);
}
