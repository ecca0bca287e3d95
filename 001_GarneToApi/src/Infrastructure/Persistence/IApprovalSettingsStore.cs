using GarneTo.Api.Core.Agent.Approval;

namespace GarneTo.Api.Infrastructure.Persistence;

/// <summary>
/// Saving takes an expected version, so a write based on stale settings can be refused.
/// </summary>
public interface IApprovalSettingsStore
{
    ApprovalSettings Get(string experienceMode);

    ApprovalSettingsSaveResult Save(string experienceMode, int expectedVersion, ApprovalSettings settings);
}
