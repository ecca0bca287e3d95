/*
 * Rehearses git operations and bisects regressions in a scratch worktree, and turns the outcome
 * into a ProofStep verdict. RehearseAsync first tries to predict a merge with merge-tree.
 * Otherwise it runs the merge, rebase, cherry-pick or revert for real, then reports the conflicts
 * or hands the worktree to the caller's checks. BisectAsync confirms that the good revision is
 * refuted and the bad one holds, then drives git bisect, probing each commit with the caller's
 * exercise until a single verified first bad commit is left. Both methods start from a
 * "couldNotRun" proof and return copies with the changed fields, and the scratch worktree is
 * disposed when they return.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Usage;

namespace GarneTo.Api.Core.Agent.Git;

internal sealed class GitHistoryHarness
{
    /// <summary>
    /// Builds the default failing step with a fresh id. A null observed becomes an empty string,
    /// and anything else is stored as JSON.
    /// </summary>
    static ProofStep Unavailable(string kind, string claim, string reason, object observed = null) => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        Kind = kind,
        Claim = claim,
        Verdict = "couldNotRun",
        Reason = reason,
        Observed = observed is null ? "" : JsonSerializer.Serialize(observed),
    };

    /// <summary>
    /// checks may be null. The result then depends on the operation: a merge can still produce a
    /// prediction, while the other operations end as couldNotRun.
    /// </summary>
    public async Task<ProofStep> RehearseAsync(
        string root, string taskId, GitRehearsalRequest request,
        Func<GitScratchWorktree, CancellationToken, Task<ProofStep>> checks, CancellationToken token)
    {
        using var _ = RunPhaseTiming.Measure(RunPhase.Proof);
        var proof = Unavailable("gitRehearsal", request.Claim, "gitRehearsalUnavailable");
        // The scratch worktree starts at HEAD, so scratch.Revision is the head recorded in every
        // Observed payload.
        await using var scratch = await GitScratchWorktree.CreateAsync(root, taskId, "HEAD", token);
        var target = await Resolve(scratch, request.TargetRevision, token);
        if (target is null)
        {
            proof = proof with { Reason = "gitTargetUnavailable" };
            return proof;
        }
        if (request.Operation == GitRehearsalOperation.Merge)
        {
            // merge-tree --write-tree computes the merge without touching the worktree. With -z
            // and --name-only, the NUL-separated output begins with the result tree id, followed
            // by any conflicted paths. Exit 0 means clean and 1 means conflicts; any other code,
            // or output not starting with an id, falls through to a real merge.
            var predicted = await scratch.GitAsync(["merge-tree", "--write-tree", "--name-only", "-z", "--no-messages", scratch.Revision, target], token);
            var lines = predicted.Stdout.Split('\0', StringSplitOptions.RemoveEmptyEntries);
            if (predicted.ExitCode is 0 or 1 && lines.Length > 0 && IsOid(lines[0].Trim()))
            {
                // A clean prediction with checks present is not returned here, because the checks
                // need the merged files, so control falls through to the real merge below.
                if (predicted.ExitCode == 1 || checks is null)
                {
                    proof = proof with
                    {
                        Kind = "gitMergePrediction",
                        Verdict = predicted.ExitCode == 0 ? "holds" : "refuted",
                        Reason = null,
                        Observed = JsonSerializer.Serialize(new
                    {
                        operation = request.Operation.ToString(),
                        head = scratch.Revision,
                        target,
                        engine = "merge-tree",
                        conflicts = lines.Skip(1).ToArray(),
                        trees = "committedTreesOnly"
                    })
                    };
                    return proof;
                }
            }
        }
        // Unrecognised operations map to an empty argument list, which is reported as unsupported
        // instead of running git with no subcommand.
        var args = request.Operation switch
        {
            GitRehearsalOperation.Merge => new[] { "merge", "--no-commit", "--no-ff", "--no-edit", target },
            GitRehearsalOperation.Rebase => new[] { "rebase", target },
            GitRehearsalOperation.CherryPick => new[] { "cherry-pick", "--no-edit", target },
            GitRehearsalOperation.Revert => new[] { "revert", "--no-edit", target },
            _ => Array.Empty<string>()
        };
        if (args.Length == 0)
        {
            proof = proof with { Reason = "gitOperationUnsupported" };
            return proof;
        }
        var command = await scratch.GitAsync(args, token);
        // --diff-filter=U lists the unmerged paths. They are read straight after the command so
        // that a failure caused by conflicts can be told apart from any other failure.
        var conflicts = await scratch.GitAsync(["diff", "--name-only", "--diff-filter=U", "-z"], token);
        if (command.ExitCode != 0)
        {
            // The verdict is "refuted" only when the diff succeeded and listed paths. With no
            // listed paths it stays couldNotRun, with a reason naming the failed command.
            proof = proof with
            {
                Verdict = conflicts.ExitCode == 0 && conflicts.Stdout.Length > 0 ? "refuted" : "couldNotRun",
                Reason = conflicts.Stdout.Length > 0 ? null : "gitRehearsalCommandFailed",
                Observed = JsonSerializer.Serialize(new { operation = request.Operation.ToString(), head = scratch.Revision, target, conflicts = conflicts.Stdout.Split('\0', StringSplitOptions.RemoveEmptyEntries), exitCode = command.ExitCode, stderr = command.Stderr })
            };
            return proof;
        }
        // A merge reaches this point without checks only when the merge-tree prediction was
        // unusable, so the successful scratch merge is reported as the prediction instead.
        if (checks is null && request.Operation == GitRehearsalOperation.Merge)
        {
            proof = proof with
            {
                Kind = "gitMergePrediction",
                Verdict = "holds",
                Reason = null,
                Observed = JsonSerializer.Serialize(new { operation = "Merge", head = scratch.Revision, target, engine = "scratchMerge", conflicts = Array.Empty<string>(), trees = "committedTreesOnly" })
            };
            return proof;
        }
        if (checks is null)
        {
            proof = proof with
            {
                Reason = "gitRehearsalChecksUnavailable",
                Observed = "Operation completed in scratch; build/tests not established."
            };
            return proof;
        }
        // Sources are refreshed after the operation and before the checks run, so the checks see
        // the worktree as the operation left it.
        await scratch.RefreshSourcesAsync(token);
        var check = await checks(scratch, token);
        // The verdict, reason and executions come straight from the check, and the whole check
        // step is also embedded in Observed.
        proof = proof with
        {
            Verdict = check.Verdict,
            Reason = check.Reason,
            Executions = check.Executions,
            Observed = JsonSerializer.Serialize(new
        {
            operation = request.Operation.ToString(),
            head = scratch.Revision,
            target,
            check
        })
        };
        return proof;
    }

    /// <summary>
    /// The exercise must return "refuted" at goodRevision and "holds" at badRevision. "holds" marks
    /// a commit as bad.
    /// </summary>
    public async Task<ProofStep> BisectAsync(
        string root, string taskId, string goodRevision, string badRevision,
        string claim, int maximumExecutions,
        Func<GitScratchWorktree, string, CancellationToken, Task<ProofStep>> exercise,
        CancellationToken token)
    {
        using var _ = RunPhaseTiming.Measure(RunPhase.Proof);
        var proof = Unavailable("regression", claim, "regressionEvidenceInsufficient");
        // The scratch worktree starts at badRevision, so bad is its resolved commit id.
        await using var scratch = await GitScratchWorktree.CreateAsync(root, taskId, badRevision, token);
        // Probe results are cached by commit id. The cache also counts probes toward the budget
        // and is the source of every execution in the result.
        var observations = new Dictionary<string, ProofStep>(StringComparer.Ordinal);
        var good = await Resolve(scratch, goodRevision, token);
        var bad = scratch.Revision;
        if (good is null || good == bad)
        {
            proof = proof with { Reason = "regressionRangeInvalid" };
            return proof;
        }
        // merge-base --is-ancestor exits 0 only when good is reachable from bad, which bisect
        // needs for a meaningful range.
        var ancestry = await scratch.GitAsync(["merge-base", "--is-ancestor", good, bad], token);
        if (ancestry.ExitCode != 0)
        {
            proof = proof with { Reason = "goodRevisionNotAncestor" };
            return proof;
        }
        async Task<ProofStep> ObserveAsync(string oid)
        {
            if (observations.TryGetValue(oid, out var found)) return found;
            // The budget is clamped to 0..24. For example, 100 allows 24 distinct probes, and a
            // negative value allows none, so the first probe reports probeBudgetExhausted. Cache
            // hits do not count.
            if (observations.Count >= Math.Clamp(maximumExecutions, 0, 24)) return null;
            var checkout = await scratch.GitAsync(["checkout", "--detach", oid], token);
            if (checkout.ExitCode != 0) return null;
            await scratch.RefreshSourcesAsync(token);
            var observed = await exercise(scratch, oid, token);
            observations.Add(oid, observed);
            return observed;
        }
        // firstBad and diff appear in Observed only on the verified path. Every other exit
        // serialises just the range and the observations.
        ProofStep Finish(string reason, string verdict = "couldNotRun", string firstBad = null, string diff = null)
        {
            // Finish copies the proof with `with`, so the shared proof is left unchanged.
            // Executions from every probed commit are gathered into the result.
            // Probe and Ran come from the verified first bad commit. firstBad is always a key in
            // observations, because it was observed just before.
            return proof with
            {
                Reason = reason,
                Verdict = verdict,
                Executions = observations.Values.SelectMany(item => item.Executions).ToArray(),
                Probe = firstBad is null ? null : observations[firstBad].Probe,
                Ran = firstBad is null ? null : observations[firstBad].Ran,
                Observed = JsonSerializer.Serialize(firstBad is null
                    ? new { good, bad, observations }
                    : (object)new { good, bad, firstBad, diff, observations })
            };
        }
        // Both endpoints are probed before bisecting, so a flaky or inverted claim stops here
        // rather than misleading the search.
        var goodProof = await ObserveAsync(good);
        if (goodProof?.Verdict != "refuted")
            return Finish(goodProof is null ? "probeBudgetExhausted" : "goodRevisionNotVerified");
        var badProof = await ObserveAsync(bad);
        if (badProof?.Verdict != "holds")
            return Finish(badProof is null ? "probeBudgetExhausted" : "badRevisionNotVerified");
        // git bisect start takes the bad commit first, then the good one, and checks out a
        // midpoint.
        var start = await scratch.GitAsync(["bisect", "start", bad, good], token);
        if (start.ExitCode != 0) return Finish("gitBisectStartFailed");
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // Each pass rereads the bisect state from refs/bisect rather than tracking it in
            // memory, and rejects any line that is not a full object id.
            var listed = await scratch.GitAsync(["for-each-ref", "--format=%(objectname)", "refs/bisect/good-*"], token);
            var retained = listed.Stdout.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
            var expectedBad = await Resolve(scratch, "refs/bisect/bad", token);
            if (listed.ExitCode != 0 || expectedBad is null || retained.Length == 0 || retained.Any(oid => !IsOid(oid)))
                return Finish("gitBisectStateUnavailable");
            // The suspects are the commits reachable from bad but from no good commit, bad itself
            // included. For example, with A good and A-B-C-D where D is bad, the list is D, C, B.
            // Marking C bad leaves C, B, and marking B good leaves C.
            var candidateList = await scratch.GitAsync(["rev-list", expectedBad, "--not", .. retained], token);
            var candidates = candidateList.Stdout.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
            if (candidateList.ExitCode != 0 || candidates.Length == 0 || candidates.Any(oid => !IsOid(oid)))
                return Finish("gitBisectCandidatesUnavailable");
            // One candidate is the first bad commit. It is probed, usually from the cache, and
            // must hold before its diff is taken.
            if (candidates.Length == 1)
            {
                var firstBad = await ObserveAsync(candidates[0]);
                if (firstBad?.Verdict != "holds")
                    return Finish(firstBad is null ? "probeBudgetExhausted" : "firstBadNotVerified");
                // --format= drops the commit header so only the patch remains, with external diff
                // drivers and textconv disabled.
                var diff = await scratch.GitAsync(["show", "--format=", "--no-ext-diff", "--no-textconv", candidates[0]], token);
                if (diff.ExitCode != 0) return Finish("firstBadDiffUnavailable");
                return Finish("firstBadCommitVerified", "holds", candidates[0], diff.Stdout);
            }
            // HEAD is the midpoint bisect checked out. If it was already probed, bisect would
            // repeat the same commit, so the loop stops instead.
            var current = await Resolve(scratch, "HEAD", token);
            if (current is null || observations.ContainsKey(current))
                return Finish("gitBisectMadeNoProgress");
            var observed = await ObserveAsync(current);
            if (observed is null) return Finish("probeBudgetExhausted");
            if (observed.Verdict is not ("holds" or "refuted"))
                return Finish("commitProbeUnavailable");
            // "holds" marks the commit bad and "refuted" marks it good. git then checks out the
            // next midpoint for the following pass.
            var step = await scratch.GitAsync(["bisect", observed.Verdict == "holds" ? "bad" : "good", current], token);
            if (step.ExitCode != 0) return Finish("gitBisectStepFailed");
        }
    }
    /// <summary>
    /// Accepts full SHA-1 (40) or SHA-256 (64) hex ids only. Abbreviated or padded text is
    /// rejected.
    /// </summary>
    static bool IsOid(string value) => (value.Length == 40 || value.Length == 64)
        && value.All(char.IsAsciiHexDigit);

    static async Task<string> Resolve(GitScratchWorktree scratch, string revision, CancellationToken token)
    {
        // ^{commit} peels tags to commits, and --end-of-options stops a revision starting with '-'
        // from being read as an option. Any failure or non-id output yields null.
        var result = await scratch.GitAsync(["rev-parse", "--verify", "--end-of-options", revision + "^{commit}"], token);
        var oid = result.Stdout.Trim();
        return result.ExitCode == 0 && IsOid(oid) ? oid : null;
    }
}
