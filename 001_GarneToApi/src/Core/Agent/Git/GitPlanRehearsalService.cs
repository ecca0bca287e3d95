using System.Security.Cryptography;
using System.Text;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Tools.Git;

namespace GarneTo.Api.Core.Agent.Git;

/// <summary>
/// Grounds a git plan before it runs: every merge, rebase, cherry-pick or revert in it is rehearsed
/// in a scratch worktree (with the build checks) and the repository's HEAD, status and references
/// are recorded. A destructive command needs explicit approval; that, or any rehearsal that did not
/// hold, needs review. The review stays current only while the repository is unchanged.
/// </summary>
public sealed class GitPlanRehearsalService(IGitRehearsalChecks checks) : IGitPlanRehearsal
{
    public async Task<GitPlanReview> PrepareAsync(string root, string taskId, IReadOnlyList<GitPlannedCommand> commands, CancellationToken token)
    {
        var (snapshot, references) = await ReadStateAsync(root, token).ConfigureAwait(false);
        var proofs = new List<ProofStep>();
        foreach (var command in commands)
        {
            GitRehearsalOperation? operation = command.Subcommand.ToLowerInvariant() switch
            {
                "merge" => GitRehearsalOperation.Merge,
                "rebase" => GitRehearsalOperation.Rebase,
                "cherry-pick" => GitRehearsalOperation.CherryPick,
                "revert" => GitRehearsalOperation.Revert,
                _ => null
            };
            var target = command.Args.LastOrDefault(arg => !arg.StartsWith('-'));
            if (operation is null || target is null) continue;
            proofs.Add(await new GitHistoryHarness().RehearseAsync(root, taskId,
                new GitRehearsalRequest(operation.Value, target, $"git {command.Subcommand} {target} applies cleanly and the result builds."),
                (scratch, ct) => checks.VerifyAsync(scratch.Root, scratch.SourceFiles, ct), token).ConfigureAwait(false));
        }

        var explicitApproval = commands.Any(c => GitCommandPolicy.Classify(c.Subcommand, c.Args).OperationClass == GitOperationClass.Destructive);
        return new GitPlanReview(commands, proofs, snapshot, references,
            RequiresReview: explicitApproval || proofs.Any(p => p.Verdict != "holds"),
            RequiresExplicitApproval: explicitApproval);
    }

    public async Task<bool> IsCurrentAsync(string root, GitPlanReview review, CancellationToken token)
    {
        var (snapshot, references) = await ReadStateAsync(root, token).ConfigureAwait(false);
        return snapshot == review.Snapshot
            && references.Count == review.References.Count
            && references.All(pair => review.References.TryGetValue(pair.Key, out var value) && value == pair.Value);
    }

    /// <summary>The snapshot is HEAD plus a hash of the porcelain status; references map name to object.</summary>
    private static async Task<(string Snapshot, IReadOnlyDictionary<string, string> References)> ReadStateAsync(string root, CancellationToken token)
    {
        var head = await HarnessGitProcess.RunAsync(root, ["rev-parse", "HEAD"], TimeSpan.FromSeconds(10), token).ConfigureAwait(false);
        var status = await HarnessGitProcess.RunAsync(root, ["status", "--porcelain=v1", "-z"], TimeSpan.FromSeconds(10), token).ConfigureAwait(false);
        var refs = await HarnessGitProcess.RunAsync(root, ["for-each-ref", "--format=%(refname) %(objectname)"], TimeSpan.FromSeconds(10), token).ConfigureAwait(false);
        if (head.ExitCode != 0 || status.ExitCode != 0 || refs.ExitCode != 0)
            throw new InvalidOperationException("The repository state could not be read: " + (head.Stderr + status.Stderr + refs.Stderr).Trim());
        var snapshot = head.Stdout.Trim() + ":" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(status.Stdout)));
        var references = refs.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split(' ', 2))
            .Where(parts => parts.Length == 2)
            .ToDictionary(parts => parts[0], parts => parts[1].Trim(), StringComparer.Ordinal);
        return (snapshot, references);
    }
}
