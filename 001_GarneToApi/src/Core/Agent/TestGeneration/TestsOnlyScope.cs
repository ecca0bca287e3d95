namespace GarneTo.Api.Core.Agent.TestGeneration;

// "Only modify tests" scoping, enforced STRUCTURALLY at the approval gate rather than by an
// instruction in a prompt. This splits a stored proposal into the patches the executor is ALLOWED
// to attempt and the ones it produced anyway. A NEW file is allowed unconditionally, because the
// whole point of generating a test is that the file does not exist yet.

using GarneTo.Api.Contracts.Models;

public static class TestsOnlyScope
{
    /// <summary>kept = patches the executor may attempt; refused = non-test files to an existing path.</summary>
    public sealed record Result(
        IReadOnlyList<PendingApprovalPatch> Kept,
        IReadOnlyList<string> Refused);

    /// <summary>
    /// Partition a proposal's patches for a tests-only run. A patch on a NEW file is always kept; for a
    /// modification, only a test file is kept. <paramref name="workspaceRoot"/> is what makes "new" a
    /// fact rather than a guess.
    /// </summary>
    public static Result Split(IEnumerable<PendingApprovalPatch> patches, string workspaceRoot)
    {
        var kept = new List<PendingApprovalPatch>();
        var refused = new List<string>();

        foreach (var patch in patches)
        {
            // The leading slash is stripped so Path.Combine does not treat the path as rooted and
            // drop workspaceRoot. A null path becomes the root itself, which File.Exists reports
            // as absent, so that patch is kept.
            var relative = (patch.TargetPath ?? string.Empty).Replace('\\', '/').TrimStart('/');
            var alreadyExists = File.Exists(Path.Combine(workspaceRoot, relative.Replace('/', Path.DirectorySeparatorChar)));

            // A new file is always kept; an existing one only when it looks like a test file.
            if (!alreadyExists || TestFirstGate.LooksLikeATestFile(relative))
                kept.Add(patch);
            else
                refused.Add(relative);
        }

        // Refused holds the normalised relative paths, not the patches. Both lists keep the input
        // order.
        return new Result(kept, refused);
    }
}
