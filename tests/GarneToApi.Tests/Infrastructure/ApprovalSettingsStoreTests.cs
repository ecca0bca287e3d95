/*
 * Tests the file-backed approval settings store. A save with the stored version 1 succeeds and
 * moves the stored version to 2, so a later save that still passes 1 is refused and returns the
 * stored settings unchanged. The null mode saves the settings that Get("SIMPLE") returns after
 * reopening, mode names match regardless of case, "dev" stays at version 1, and an unknown mode
 * throws ArgumentException.
 */
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Infrastructure.Persistence;
using Xunit;

namespace GarneToApi.Tests.Infrastructure;

public sealed class ApprovalSettingsStoreTests
{
    [Fact]
    public void Settings_save_against_the_stored_version_per_mode_and_refuse_a_stale_one()
    {
        var path = Path.Combine(Path.GetTempPath(), $"approvals-{Guid.NewGuid():n}.json");
        var store = new FileApprovalSettingsStore(path);

        var saved = store.Save(null, 1, new ApprovalSettings { EditFiles = true });
        var stale = store.Save("simple", 1, new ApprovalSettings { AllCommands = true });
        var reopened = new FileApprovalSettingsStore(path);

        Assert.True(saved.Saved);
        Assert.False(stale.Saved);
        Assert.Equal((2, true, false), (stale.Settings.Version, stale.Settings.EditFiles, stale.Settings.AllCommands));
        Assert.True(reopened.Get("SIMPLE").EditFiles);
        Assert.Equal(1, reopened.Get("dev").Version);
        Assert.Throws<ArgumentException>(() => reopened.Get("expert"));
        File.Delete(path);
    }
}
