/*
 * Keeps tenants apart by comparing tenant IDs, and supplies a built-in local tenant and a default
 * local scope for single-workspace use. AttachTenant writes the tenant, organization and user onto
 * persisted agent state.
 */
namespace GarneTo.Api.Enterprise.Tenants;

public sealed class Tenant
{
    public string TenantId { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public bool IsLocal { get; init; }

    /// <summary>
    /// One shared instance whose CreatedAtUtc is set once, when it is first built.
    /// </summary>
    public static Tenant Local { get; } = new()
    {
        TenantId = "local",
        Name = "Local Workspace",
        IsLocal = true
    };
}

public sealed record TenantScopedRequest(
    string? TenantId,
    string? OrganizationId,
    string? UserId);

public sealed class TenantBoundaryService
{
    public TenantScopedRequest DefaultLocalScope { get; } = new(
        TenantId: Tenant.Local.TenantId,
        OrganizationId: "local-org",
        UserId: "local-user");

    /// <summary>
    /// The comparison ignores case, so "Local" matches "local", and two null IDs count as the same
    /// tenant.
    /// </summary>
    public bool CanAccess(string? requesterTenantId, string? resourceTenantId)
    {
        return string.Equals(requesterTenantId, resourceTenantId, StringComparison.OrdinalIgnoreCase);
    }

    public void EnsureCanAccess(string? requesterTenantId, string? resourceTenantId)
    {
        if (!CanAccess(requesterTenantId, resourceTenantId))
        {
            throw new UnauthorizedAccessException("Cross-tenant access is denied.");
        }
    }

    /// <summary>
    /// Writes the IDs into the given state object itself and returns that same instance.
    /// </summary>
    public Core.Agent.Persistence.AgentPersistedState AttachTenant(
        Core.Agent.Persistence.AgentPersistedState state,
        string tenantId,
        string organizationId,
        string userId)
    {
        state.SessionState.TenantId = tenantId;
        state.SessionState.OrganizationId = organizationId;
        state.SessionState.UserId = userId;
        return state;
    }
}
