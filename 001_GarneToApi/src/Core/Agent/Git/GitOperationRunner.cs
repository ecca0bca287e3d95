using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarneTo.Api.Core.Agent.Tools;

namespace GarneTo.Api.Core.Agent.Git;

/// <summary>
/// One git subcommand the runner decided to run, with the operator-facing reason it was chosen. The reason is
/// what the chat reply and the tool trail show, so a Git run stays explainable rather than a bare command list.
/// </summary>
public sealed record GitPlannedCommand
{
    /// <summary>The git subcommand.</summary>
    public string Subcommand { get; init; } = string.Empty;

    /// <summary>The arguments passed to the subcommand.</summary>
    public IReadOnlyList<string> Args { get; init; } = Array.Empty<string>();

    /// <summary>Operator-visible explanation of why this command is in the plan.</summary>
    public string Reason { get; init; } = string.Empty;

    /// <summary>True when the operator typed this exact command (or its literal spelling).</summary>
    public bool ExplicitlyRequested { get; init; }

    /// <summary>The literal git arguments as the operator typed them, for example "--force". Empty when the operator did not type this exact command.</summary>
    public string UserWords { get; init; } = string.Empty;
}

/// <summary>Outcome of running one planned git command through the approval engine.</summary>
public sealed record GitCommandOutcome
{
    public GitPlannedCommand Command { get; init; } = new();

    /// <summary>The git operation class as reported by the git tool (for example "partialStage" or "localMerge").</summary>
    public string OperationClass { get; init; } = string.Empty;

    public bool Succeeded { get; init; }

    public int? ExitCode { get; init; }

    public string Stdout { get; init; } = string.Empty;

    public string Stderr { get; init; } = string.Empty;
}

/// <summary>Result of running every planned command for a turn.</summary>
public sealed record GitExecutionResult
{
    /// <summary>Outcomes of the commands that ran, in order. Later commands are not run after a failure.</summary>
    public IReadOnlyList<GitCommandOutcome> Outcomes { get; init; } = Array.Empty<GitCommandOutcome>();

    /// <summary>True when every planned command succeeded. A failed command is returned as a result rather than thrown, so the runner still narrates it.</summary>
    public bool AllSucceeded => Outcomes.All(o => o.Succeeded);

    /// <summary>True when the runner stopped before running every planned command (one command did not succeed).</summary>
    public bool StoppedEarly { get; init; }
}

/// <summary>Post-run inspection of the repository after a git operation, used to confirm the working tree is consistent and surface warnings.</summary>
public sealed record GitVerification
{
    /// <summary>True when every command ran and succeeded.</summary>
    public bool Verified { get; init; }

    /// <summary>Operator-facing summary of what is now true (branch, HEAD, what changed).</summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>Warnings surfaced during verification (for example a pending push or a detached HEAD).</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Runs planned git commands through the real git tool gateway and verifies the resulting repository state.
/// Every command goes through <see cref="IAgentTool"/> (the risk-gated gateway), so this executor never runs
/// git directly and inherits the same approval policy a plan-and-run git task would.
/// </summary>
public sealed class GitOperationExecutor
{
    private readonly IAgentTool _gitTool;

    public GitOperationExecutor(IAgentTool gitTool)
    {
        _gitTool = gitTool;
    }

    /// <summary>Whether the working directory is inside a git work tree.</summary>
    public async Task<bool> IsGitRepositoryAsync(
        string workingDirectory,
        CancellationToken cancellationToken = default)
    {
        var (succeeded, stdout) = await RunReadAsync(workingDirectory, "rev-parse", new[] { "--is-inside-work-tree" }, cancellationToken);
        // Compared case-insensitively after trimming, because git prints "true" followed by a
        // newline. Running outside a work tree, or a failed call, yields false.
        return succeeded && stdout.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Captures the current repository context (branch, pending changes, recent commits) needed to frame an honest run report.</summary>
    public async Task<GitRepositoryContext> CaptureContextAsync(
        string workingDirectory,
        CancellationToken cancellationToken = default)
    {
        // Every probe's output is taken as-is even when the command fails. A failed read becomes
        // an empty string, for example an empty branch, which later reads as detached HEAD.
        var branch = (await RunReadAsync(workingDirectory, "branch", new[] { "--show-current" }, cancellationToken)).Stdout.Trim();
        var status = (await RunReadAsync(workingDirectory, "status", new[] { "--porcelain" }, cancellationToken)).Stdout;
        var remotes = (await RunReadAsync(workingDirectory, "remote", Array.Empty<string>(), cancellationToken)).Stdout;
        var log = (await RunReadAsync(workingDirectory, "log", new[] { "--oneline", "-n", "5" }, cancellationToken)).Stdout;
        var references = (await RunReadAsync(workingDirectory, "for-each-ref", new[] { "--format=%(refname) %(objectname) %(upstream)" }, cancellationToken)).Stdout;

        return new GitRepositoryContext
        {
            CurrentBranch = branch,
            StatusPorcelain = status,
            HasRemote = !string.IsNullOrWhiteSpace(remotes),
            RecentLog = log,
            References = references
        };
    }

    /// <summary>
    /// Executes each planned command in order through the git gateway. Execution stops at the first failing
    /// command to avoid destructive follow-through on a broken tree (for example, never run <c>git push</c>
    /// after a failed <c>git commit</c>). The result carries the outcome of every command that ran so the runner
    /// can narrate what ran and what was skipped.
    /// </summary>
    public async Task<GitExecutionResult> RunAsync(
        string workingDirectory,
        IReadOnlyList<GitPlannedCommand> commands,
        bool approvalGranted,
        CancellationToken cancellationToken = default)
    {
        var outcomes = new List<GitCommandOutcome>();
        var stoppedEarly = false;

        foreach (var command in commands)
        {
            var result = await ExecuteAsync(workingDirectory, command.Subcommand, command.Args, approvalGranted, cancellationToken);
            var succeeded = result.Succeeded;

            outcomes.Add(new GitCommandOutcome
            {
                Command = command,
                OperationClass = ReadString(result.Output, "operationClass"),
                Succeeded = succeeded,
                ExitCode = result.ExitCode,
                Stdout = ReadString(result.Output, "stdout"),
                Stderr = ReadString(result.Output, "stderr")
            });

            // Stopping here keeps later commands from acting on a tree that the failed one left in
            // an unexpected state. Outcomes therefore holds at most one failure, and it is always
            // the last entry.
            if (!succeeded)
            {
                stoppedEarly = true;
                break;
            }
        }

        return new GitExecutionResult
        {
            Outcomes = outcomes,
            StoppedEarly = stoppedEarly
        };
    }

    /// <summary>
    /// Re-reads the repository after a run and builds the operator-visible summary of its new state. This is the
    /// "verify" step of verify-then-report: it reports the branch, working tree, and HEAD after the run, and
    /// surfaces warnings rather than papering over a state that does not match the operator's request.
    /// </summary>
    public async Task<GitVerification> VerifyAsync(
        string workingDirectory,
        GitRepositoryContext before,
        GitExecutionResult execution,
        CancellationToken cancellationToken = default)
    {
        var warnings = new List<string>();
        var after = await CaptureContextAsync(workingDirectory, cancellationToken);
        var headLine = (await RunReadAsync(workingDirectory, "log", new[] { "--oneline", "-n", "1" }, cancellationToken)).Stdout.Trim();
        var status = (await RunReadAsync(workingDirectory, "status", new[] { "-sb" }, cancellationToken)).Stdout;

        var summaryParts = new List<string>
        {
            $"On branch {(string.IsNullOrWhiteSpace(after.CurrentBranch) ? "(detached HEAD)" : after.CurrentBranch)}."
        };

        // A switch is only reported when a branch is now checked out. Ending detached is covered
        // by the "(detached HEAD)" text and the detached warning instead.
        if (!string.Equals(before.CurrentBranch, after.CurrentBranch, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(after.CurrentBranch))
        {
            summaryParts.Add($"Switched from {(string.IsNullOrWhiteSpace(before.CurrentBranch) ? "(detached)" : before.CurrentBranch)}.");
        }

        var beforeHeadLine = FirstLine(before.RecentLog);
        if (!string.IsNullOrWhiteSpace(headLine))
        {
            summaryParts.Add($"HEAD: {headLine}.");
            // A new commit is only claimed when the branch name is unchanged. After a checkout,
            // HEAD also moves, and that move must not be reported as a recorded commit. The head
            // from before the run is the first line of the five-line log captured then.
            if (!string.Equals(beforeHeadLine, headLine, StringComparison.Ordinal)
                && string.Equals(before.CurrentBranch, after.CurrentBranch, StringComparison.Ordinal))
            {
                // HEAD moved but the branch did not change: a real commit was recorded on the same branch.
                summaryParts.Add("(new commit recorded)");
            }
        }

        // Pending changes are counted as non-blank porcelain lines, one per changed or untracked
        // path. Three lines give "3 change(s) still pending".
        var pendingChanges = after.StatusPorcelain.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Count(l => l.Length > 0);
        summaryParts.Add(pendingChanges == 0 ? "Working tree clean." : $"{pendingChanges} change(s) still pending.");

        var statusFirstLine = FirstLine(status);
        // "status -sb" puts the branch and tracking summary on its first line, such as "##
        // main...origin/main [ahead 2]", so only that line is searched for "[ahead".
        if (statusFirstLine.Contains("[ahead", StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add("The local branch is ahead of its remote — a push is still pending (not pushed).");
        }

        if (string.IsNullOrWhiteSpace(after.CurrentBranch))
        {
            warnings.Add("HEAD is detached — commits here are not on any branch.");
        }

        if (execution.StoppedEarly)
        {
            warnings.Add("Execution stopped at the first failing command; later steps were not run.");
        }

        var gitDirectory = (await RunReadAsync(workingDirectory, "rev-parse", new[] { "--git-dir" }, cancellationToken)).Stdout.Trim();
        if (gitDirectory.Length > 0)
        {
            // "rev-parse --git-dir" may print a path relative to the working directory (often
            // ".git"), so it is combined with that directory before the marker files are probed.
            var resolved = Path.IsPathRooted(gitDirectory)
                ? gitDirectory
                : Path.Combine(workingDirectory, gitDirectory);
            var interruptionWarning = InProgressWarning(resolved, after.StatusPorcelain);
            if (interruptionWarning is not null)
            {
                // Inserted at the front so an unfinished merge or rebase is the first warning
                // shown, ahead of push or detached-HEAD notes.
                warnings.Insert(0, interruptionWarning);
            }
        }

        // Verified only when every command that ran succeeded and none were skipped. The
        // repository checks above never affect this flag.
        var verified = execution.AllSucceeded && !execution.StoppedEarly;
        return new GitVerification
        {
            Verified = verified,
            Summary = string.Join(" ", summaryParts),
            Warnings = warnings
        };
    }

    /// <summary>
    /// Whether the repository is mid-merge/-rebase/-cherry-pick/-revert, returned as an operator-visible warning
    /// naming the operation and how to finish or abort it. The operation is detected from its marker in the git
    /// directory; unmerged entries in the porcelain status are listed as the files with conflicts.
    /// </summary>
    internal static string? InProgressWarning(string gitDirectory, string statusPorcelain)
    {
        var markers = new (string File, string Operation)[]
        {
            ("MERGE_HEAD", "merge"),
            ("rebase-merge", "rebase"),
            ("rebase-apply", "rebase"),
            ("CHERRY_PICK_HEAD", "cherry-pick"),
            ("REVERT_HEAD", "revert")
        };

        // The first marker found wins, in array order, so a merge is reported ahead of a rebase.
        // The two rebase markers may be directories rather than files, which is why both existence
        // checks are made. When nothing matches, FirstOrDefault returns a default tuple whose
        // Operation is null, and that null is the "no operation in progress" signal.
        var operation = markers.FirstOrDefault(m =>
            File.Exists(Path.Combine(gitDirectory, m.File))
            || Directory.Exists(Path.Combine(gitDirectory, m.File))).Operation;
        if (operation is null)
        {
            return null;
        }

        // Porcelain v1 lines are "XY path", so the path starts at index 3. A status line counts as
        // unmerged when either column is 'U', or when both sides added ("AA") or both deleted
        // ("DD"). For example "UU src/a.cs" yields "src/a.cs". Lines of three characters or fewer
        // carry no path and are skipped. The '\r' is trimmed so CRLF output does not leave a
        // trailing character on the file name.
        var unmerged = (statusPorcelain ?? string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.TrimEnd('\r'))
            .Where(line =>
                line.Length > 3
                && (line[0] == 'U' || line[1] == 'U' || line[..2] is "AA" or "DD"))
            .Select(line => line[3..])
            .ToArray();

        var files = unmerged.Length == 0 ? "" : " with conflicts in " + string.Join(", ", unmerged);
        return $"A {operation} is in progress{files}. Resolve the conflicts and commit to finish it, or run git {operation} --abort to go back to where you were.";
    }

    private async Task<AgentToolResult> ExecuteAsync(
        string workingDirectory,
        string subcommand,
        IReadOnlyList<string> args,
        bool approvalGranted,
        CancellationToken cancellationToken)
    {
        // The gateway input is a JSON object with "subcommand" and "args" properties. Each call is
        // tagged with the fixed task id "git-operation" and Medium risk, whatever the subcommand
        // is.
        var input = JsonSerializer.SerializeToElement(new { subcommand, args });
        var request = new AgentToolRequest
        {
            TaskId = "git-operation",
            ToolName = "git",
            RiskLevel = ToolRiskLevel.Medium,
            WorkingDirectory = workingDirectory,
            WorkspaceRoot = workingDirectory,
            Input = input,
            ApprovalGranted = approvalGranted
        };

        return await _gitTool.ExecuteAsync(request, cancellationToken);
    }

    private async Task<(bool Succeeded, string Stdout)> RunReadAsync(
        string workingDirectory,
        string subcommand,
        IReadOnlyList<string> args,
        CancellationToken cancellationToken)
    {
        // Read-only probes always pass approvalGranted = false, so they never carry an operator
        // approval through the gateway.
        var result = await ExecuteAsync(workingDirectory, subcommand, args, false, cancellationToken);
        return (result.Succeeded, ReadString(result.Output, "stdout"));
    }

    private static string ReadString(JsonElement output, string property)
    {
        // Missing, non-object or non-string output falls back to an empty string, so callers never
        // need a null check.
        if (output.ValueKind == JsonValueKind.Object
            && output.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.String)
        {
            return value.GetString() ?? string.Empty;
        }

        return string.Empty;
    }

    private static string FirstLine(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var newlineIndex = value.IndexOf('\n');
        // Surrounding whitespace, including a '\r' from CRLF output, is trimmed off the returned
        // line.
        return (newlineIndex < 0 ? value : value[..newlineIndex]).Trim();
    }
}
