/*
 * Checks a proposed merge-conflict resolution by replaying it in a scratch worktree and running
 * the injected rehearsal checks on the result. VerifyAsync first asks git for the unmerged files
 * and requires a patch for each one. It then rebuilds a HEAD worktree to mirror the current
 * workspace sources and rejects patches whose base or proposed content no longer matches the
 * recorded SHA-256 hashes. Only after that does it write the patches and hand the worktree to the
 * checks. Every path passes through Owned, and I/O-type failures come back as a step with a reason
 * instead of an exception.
 */
using System.Security.Cryptography;
using System.Text;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Usage;
using GarneTo.Api.Core.Agent.Verification;
using GarneTo.Contracts.Security;

namespace GarneTo.Api.Core.Agent.Git;

public sealed class GitConflictResolutionProof : IGitConflictResolutionProof
{
    private readonly IGitRehearsalChecks checks;

    public GitConflictResolutionProof(IGitRehearsalChecks checks)
    {
        this.checks = checks;
    }

    public async Task<ProofStep> VerifyAsync(
        string root,
        string taskId,
        IReadOnlyList<PendingApprovalPatch> patches,
        CancellationToken token)
    {
        using var timing = RunPhaseTiming.Measure(RunPhase.Proof);
        // Each early return only adds a Reason to this default, so any exit before the checks run
        // reports couldNotRun.
        var step = new ProofStep
        {
            Id = Guid.NewGuid().ToString("N"),
            Kind = "gitConflictResolution",
            Claim = "",
            Verdict = "couldNotRun",
            Observed = ""
        };
        try
        {
            var inventory = await HarnessGitProcess.RunAsync(
                root,
                ["diff", "--name-only", "--diff-filter=U", "-z"],
                TimeSpan.FromSeconds(10),
                token);
            // With -z, git separates paths with NUL characters, so paths containing spaces or
            // newlines split intact.
            var conflicted = inventory.Stdout.Split('\0', StringSplitOptions.RemoveEmptyEntries);
            // Fails if git errored, if nothing is unmerged, if the output reached 16000
            // characters, or if any conflicted path has no patch. Patch paths are normalized to
            // forward slashes first. Patches for files that are not conflicted pass, because only
            // conflicted-minus-patched is tested.
            if (inventory.ExitCode != 0 || conflicted.Length == 0 ||
                inventory.Stdout.Length >= 16000 ||
                conflicted.Except(
                        patches.Select(patch =>
                            patch.TargetPath.Replace('\\', '/')),
                        StringComparer.Ordinal)
                    .Any())
                return step with { Reason = "gitResolutionMissingConflictedFiles" };
            var sourceListing = await HarnessGitProcess.RunAsync(
                root,
                ["ls-files", "--cached", "--others",
                 "--exclude-standard", "-z", "--", ".",
                 ":(exclude).garneto"],
                TimeSpan.FromSeconds(10),
                token);
            if (sourceListing.ExitCode != 0 ||
                sourceListing.Stdout.Length >= 16000)
                return step with { Reason = "gitResolutionInventoryUnavailable" };
            // Owned is called only so that it throws. A listed path that escapes root, lies under
            // .git or .garneto, or crosses a reparse point raises IOException, which is caught
            // below.
            foreach (var source in sourceListing.Stdout.Split(
                         '\0', StringSplitOptions.RemoveEmptyEntries))
                _ = Owned(root, source);
            using var original = WorkspaceScratchCopy.Create(
                root, token, cacheRestore: true);
            var scratch = await GitScratchWorktree.CreateAsync(
                root, taskId, "HEAD", token);
            try
            {
                var originalSources = original.SourceFiles;
                // Files present at HEAD but absent from the workspace copy are deleted, so the
                // scratch tree matches the workspace before patching.
                foreach (var stale in scratch.SourceFiles.Except(originalSources, StringComparer.Ordinal))
                {
                    var stalePath = Owned(scratch.Root, stale);
                    if (File.Exists(stalePath)) File.Delete(stalePath);
                }
                foreach (var source in originalSources)
                {
                    token.ThrowIfCancellationRequested();
                    var path = Owned(scratch.Root, source);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.Copy(Owned(original.Root, source), path, true);
                }
                foreach (var patch in patches)
                {
                    var path = Owned(scratch.Root, patch.TargetPath.Replace('\\', '/'));
                    var current = File.Exists(path)
                        ? await File.ReadAllTextAsync(path, token)
                        : "";
                    // Scratch content, or the empty string when the file is missing, must hash to
                    // OriginalHash. The hex comparison ignores case because Convert.ToHexString
                    // emits uppercase.
                    if (!Hash(current).Equals(patch.OriginalHash, StringComparison.OrdinalIgnoreCase) ||
                        !Hash(patch.ProposedContent).Equals(
                            patch.ProposedHash, StringComparison.OrdinalIgnoreCase))
                        return step with
                        {
                            Reason = "gitResolutionPatchChanged"
                        };
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // UTF8Encoding(false) writes no BOM, so the file bytes equal the UTF-8 bytes
                    // that Hash measured.
                    await File.WriteAllTextAsync(
                        path, patch.ProposedContent, new UTF8Encoding(false), token);
                }
                // Refreshing lets SourceFiles include files that the patches created.
                await scratch.RefreshSourcesAsync(token);
                var verdict = await checks.VerifyAsync(
                    scratch.Root, scratch.SourceFiles, token);
                // Keeps the checks' verdict but restamps it with this step's Id and Kind.
                return verdict with { Id = step.Id, Kind = step.Kind };
            }
            finally
            {
                // Runs on every return and exception path, so the worktree is always disposed.
                await scratch.DisposeAsync();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only cancellation requested by the caller propagates.
            throw;
        }
        catch (Exception exception)
            when (exception is IOException or
                  UnauthorizedAccessException or
                  InvalidOperationException)
        {
            // The exception message is passed through SecretRedactor with a 2000 limit before it
            // is reported.
            return step with
            {
                Reason = "gitResolutionProofUnavailable",
                Observed = SecretRedactor.Redact(exception.Message, 2000)
            };
        }
    }

    private static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Resolves a relative path under root, rejecting escapes, any .git or .garneto segment, and
    /// reparse points on the path or its existing ancestors.
    /// </summary>
    private static string Owned(string root, string relative)
    {
        // The trailing separator stops a sibling such as /repo2 from passing the prefix test
        // against /repo.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(fullRoot, relative));
        if (!full.StartsWith(
                fullRoot,
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal) ||
            Path.GetRelativePath(root, full)
                .Split(Path.DirectorySeparatorChar)
                .Any(part => part == ".git" || part == ".garneto"))
            throw new IOException("gitResolutionPathOutsideScratch");
        // Walks up from the target through each ancestor whose path is at least as long as
        // fullRoot. Because GetDirectoryName drops the trailing separator, the root directory
        // itself is not examined.
        for (var cursor = full;
             cursor.Length >= fullRoot.Length;
             cursor = Path.GetDirectoryName(cursor)!)
        {
            // Parts of the path that do not exist yet are skipped, so new files can still be
            // resolved.
            if (!File.Exists(cursor) && !Directory.Exists(cursor)) continue;
            if (File.GetAttributes(cursor).HasFlag(
                    FileAttributes.ReparsePoint))
                throw new IOException("gitResolutionLinkedPath");
        }
        return full;
    }
}
