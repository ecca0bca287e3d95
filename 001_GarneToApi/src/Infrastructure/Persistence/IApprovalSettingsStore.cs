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

/// <summary>Saved is false when the expected version was stale; Settings is then what is stored.</summary>
public sealed record ApprovalSettingsSaveResult(bool Saved, ApprovalSettings Settings);
