/*
 * Checks the patch engine's plan, preview and apply cycle, its hash guard against stale files, and
 * the rebuilding of file content from a unified diff. Planning and previewing leave the file
 * alone; only ApplyApprovedAsync writes. It takes an ApprovedPatch carrying the hash the file must
 * still have, the new content and that content's hash. A rollback is the same call with the two
 * hashes swapped and the original text as the content.
 */
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Patching;
using GarneTo.Api.Core.Agent.Patching.Engine;
using GarneTo.Api.Core.Agent.Recovery;
using Xunit;

namespace GarneToApi.Tests.Tools;

public class PatchEngineTests
{
    /// <summary>
    /// Serves both as the starting file and as the content the rollback restores. The Rate line is
    /// the exact text the search/replace edit targets.
    /// </summary>
    private const string Original = "public class Prices\n{\n    public decimal Rate => 0.10m;\n}\n";

    [Fact]
    public async Task Previewed_patch_is_applied_on_approval_and_rolled_back_by_its_inverse()
    {
        using var workspace = new TempWorkspace(("src/Prices.cs", Original));
        var engine = new PatchApplicationEngine();
        // A single legacy search/replace edit that turns 0.10m into 0.20m in the target file.
        var plan = await engine.PlanAsync(new PatchIntent
        {
            WorkspaceRoot = workspace.Root,
            TargetPath = "src/Prices.cs",
            Objective = "Raise the rate",
            LegacyEdits = new[] { new LegacyModifyEdit { TargetPath = "src/Prices.cs", Search = "Rate => 0.10m;", Replace = "Rate => 0.20m;" } }
        }, CancellationToken.None);
        Assert.True(plan.Success, plan.FailureMessage);
        var preview = await engine.PreviewAsync(plan.Plan!, CancellationToken.None);
        // Previewing computes the proposed content and hashes but must leave the file on disk
        // unchanged.
        Assert.Equal(Original, workspace.Read("src/Prices.cs"));

        var applied = await engine.ApplyApprovedAsync(Approved(workspace.Root, preview.OriginalHash, preview.ProposedContent, preview.ProposedHash), CancellationToken.None);
        Assert.True(applied.Applied, applied.FailureMessage);
        Assert.Contains("0.20m", workspace.Read("src/Prices.cs"));

        // The inverse expects the file to now hash to preview.ProposedHash, then writes Original
        // back, whose hash is preview.OriginalHash.
        var rolledBack = await engine.ApplyApprovedAsync(Approved(workspace.Root, preview.ProposedHash, Original, preview.OriginalHash), CancellationToken.None);
        Assert.True(rolledBack.Applied, rolledBack.FailureMessage);
        Assert.Equal(Original, workspace.Read("src/Prices.cs"));
    }

    [Fact]
    public async Task Approved_patch_is_refused_when_the_file_changed_since_preview()
    {
        using var workspace = new TempWorkspace(("src/Prices.cs", Original));
        var engine = new PatchApplicationEngine();
        // This hash is taken before the hand edit below, so it no longer matches the file when the
        // patch is applied.
        var hash = new ContentHashService().Compute(Original);
        workspace.Write("src/Prices.cs", Original + "// edited by hand\n");

        var result = await engine.ApplyApprovedAsync(Approved(workspace.Root, hash, "replaced", null), CancellationToken.None);

        Assert.False(result.Applied);
        Assert.Equal(AgentFailureType.StaleFileHash, result.FailureType);
        // The refused patch writes nothing, so the hand edit is still at the end of the file.
        Assert.EndsWith("// edited by hand\n", workspace.Read("src/Prices.cs"));
    }

    [Fact]
    public void Reconstructed_patch_keeps_the_hunk_lines_after_a_removed_sql_comment()
    {
        using var workspace = new TempWorkspace(("db/init.sql", "-- old note\nSELECT 1;\nSELECT 2;\n"));
        // The first removed line is "--- old note": a "-" marker followed by the SQL comment "--
        // old note". It therefore looks like a "---" file header. The test expects it to be read
        // as a hunk line, giving "-- old note"→"-- new note", "SELECT 1;" kept, and "SELECT
        // 2;"→"SELECT 3;".
        var diff = "--- a/db/init.sql\n+++ b/db/init.sql\n@@ -1,3 +1,3 @@\n--- old note\n+-- new note\n SELECT 1;\n-SELECT 2;\n+SELECT 3;\n";

        var patch = Assert.Single(PendingApprovalPatchReconstructor.TryCreateFromUnifiedDiff("t1", "a1", workspace.Root, diff, "db/init.sql"));

        Assert.Equal("-- new note\nSELECT 1;\nSELECT 3;\n", patch.ProposedContent);
    }

    /// <summary>
    /// Builds an approval with fixed task and patch ids that always targets src/Prices.cs, so every
    /// caller here patches the same file.
    /// </summary>
    private static ApprovedPatch Approved(string root, string originalHash, string content, string? proposedHash) => new()
    {
        TaskId = "t1",
        PatchId = "p1",
        WorkspaceRoot = root,
        TargetPath = "src/Prices.cs",
        OriginalHash = originalHash,
        ProposedContent = content,
        ProposedHash = proposedHash
    };
}
