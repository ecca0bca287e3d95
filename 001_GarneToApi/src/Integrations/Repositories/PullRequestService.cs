using System.Text.Json;
using GarneTo.Api.Core.Agent.Tools;

namespace GarneTo.Api.Integrations.Repositories;

/// <summary>
/// Opens a pull request for the workspace's current branch through the SAME audited path
/// everything else uses: the git tool (host policy + approval + audit/evidence recording)
/// for pushing, and the repository provider abstraction for the PR itself.
///
/// Deliberately does NOT go through the autonomous runner. A pull request publishes work
/// outside the workspace, so it gets its own explicit, per-action approval at the call
/// site instead of a standing grant buried in an execution contract — that keeps the
/// consent legible and per-PR rather than an ambient capability the LLM can reach for.
/// </summary>
public sealed class PullRequestService
{
    private readonly IAgentTool _gitTool;
    private readonly RepositoryProviderRegistry _providers;

    public PullRequestService(IAgentTool gitTool, RepositoryProviderRegistry providers)
    {
        _gitTool = gitTool;
        _providers = providers;
    }

    /// <summary>
    /// Resolve the workspace's git context — origin remote, current branch, and base
    /// branch — without pushing or modifying anything. Used by the UI to show what a
    /// pull request would be opened against before the user confirms. A no-op that simply
    /// reads local git state, so it asks for no approval.
    /// </summary>
    public async Task<PullRequestOperationResult> ResolveContextAsync(
        string workspaceRoot,
        string? baseOverride,
        CancellationToken cancellationToken = default)
    {
        // Every git call goes through RunAsync, so a failed command shows up here as empty output
        // rather than an exception; an empty URL covers both "no origin" and a failed lookup.
        var remote = await RunAsync(workspaceRoot, "remote", new[] { "get-url", "origin" }, cancellationToken);
        var originUrl = remote.Output.Trim();
        if (string.IsNullOrWhiteSpace(originUrl))
        {
            return Fail("This repository has no 'origin' remote, so there's nowhere to open a pull request. Add a remote first.");
        }

        var parsed = GitRemoteParser.Parse(originUrl);
        // A remote the parser can't place still gets rejected here, so the provider registry below
        // is only asked about hosts the parser named.
        if (parsed is null || parsed.Provider == "Unknown")
        {
            return Fail("Couldn't recognize the remote host for a pull request: " + originUrl);
        }

        var current = await RunAsync(workspaceRoot, "branch", new[] { "--show-current" }, cancellationToken);
        var branch = current.Output.Trim();
        // git branch --show-current prints nothing on a detached HEAD, which is what this empty
        // check relies on.
        if (string.IsNullOrWhiteSpace(branch))
        {
            return Fail("HEAD is detached (no current branch), so there's no branch to open a pull request from.");
        }

        // An explicit base wins after trimming; only a blank or whitespace override falls back to
        // the remote's default branch.
        var baseBranch = string.IsNullOrWhiteSpace(baseOverride)
            ? await ResolveDefaultBranchAsync(workspaceRoot, cancellationToken)
            : baseOverride!.Trim();

        // Ordinal comparison, so "Main" and "main" count as different branches here.
        if (string.Equals(branch, baseBranch, StringComparison.Ordinal))
        {
            return Fail($"You're on the base branch '{branch}'. Create a feature branch and commit your work before opening a pull request.");
        }

        return new PullRequestOperationResult
        {
            Succeeded = true,
            Branch = branch,
            BaseBranch = baseBranch,
            Provider = parsed.Provider,
            Slug = parsed.Slug,
            Summary = $"Push '{branch}' to origin and open a pull request into '{baseBranch}' on {parsed.Provider} ({parsed.Slug}).",
        };
    }

    /// <summary>
    /// Push the current branch and open a pull request against the base branch.
    /// </summary>
    public async Task<PullRequestOperationResult> OpenAsync(
        string workspaceRoot,
        string? objective,
        string? title,
        string? baseOverride,
        CancellationToken cancellationToken = default)
    {
        // Reuses the same checks as the preview, so OpenAsync never pushes from a detached HEAD, a
        // missing remote or the base branch itself.
        var context = await ResolveContextAsync(workspaceRoot, baseOverride, cancellationToken);
        if (!context.Succeeded)
        {
            return context;
        }

        var branch = context.Branch!;
        var baseBranch = context.BaseBranch!;

        // Push first — a pull request for an unpushed branch only fails later and less legibly.
        var push = await RunAsync(workspaceRoot, "push", new[] { "-u", "origin", branch }, cancellationToken);
        if (!push.Succeeded)
        {
            return context with
            {
                Succeeded = false,
                Summary = $"Couldn't push '{branch}' to origin, so the PR wasn't opened.\n{push.Error}".Trim(),
            };
        }

        // Lists only commits on the branch that aren't on the remote base. If origin/base doesn't
        // exist locally the command fails, output is empty and the body says "(none listed)".
        var log = await RunAsync(workspaceRoot, "log", new[] { "--oneline", $"origin/{baseBranch}..{branch}" }, cancellationToken);
        var commits = log.Output.Trim();

        // Title falls back from the explicit title to the objective to a generated one, so it is
        // never empty.
        var resolvedTitle = FirstNonEmpty(title, objective, $"Changes from {branch}");
        var body = BuildBody(objective, commits);

        // Throws InvalidOperationException when no registered provider claims this host; that
        // exception is not turned into a result.
        var provider = _providers.Resolve(new RepositoryMetadata(context.Provider!, context.Slug!, baseBranch));
        var result = await provider.CreatePullRequestAsync(
            new PullRequestRequest(context.Slug!, branch, baseBranch, Truncate(resolvedTitle!, 250), body),
            cancellationToken);

        if (!result.Succeeded)
        {
            return context with
            {
                Succeeded = false,
                Summary = $"Pushed '{branch}', but opening the pull request failed: {result.FailureReason}",
            };
        }

        // On success the provider's FailureReason value is read as the pull request number; when
        // it is null the Replace and Trim tidy the resulting double space.
        var number = result.FailureReason;
        return context with
        {
            Succeeded = true,
            Url = result.Url,
            Summary = $"Opened pull request {number} into '{baseBranch}': {result.Url}".Replace("  ", " ").Trim(),
        };
    }

    private async Task<string> ResolveDefaultBranchAsync(string workspaceRoot, CancellationToken cancellationToken)
    {
        // origin/HEAD is the remote's own default-branch pointer, and it's the most accurate
        // answer the local checkout can give. Fall back to a sensible guess rather than fail.
        var head = await RunAsync(workspaceRoot, "rev-parse", new[] { "--abbrev-ref", "origin/HEAD" }, cancellationToken);
        var resolved = head.Output.Trim();
        if (resolved.StartsWith("origin/", StringComparison.Ordinal))
        {
            // For "origin/develop" this yields "develop"; a bare "origin/HEAD" answer means no
            // pointer is set and is skipped.
            var name = resolved["origin/".Length..];
            if (!string.IsNullOrWhiteSpace(name) && !string.Equals(name, "HEAD", StringComparison.Ordinal))
            {
                return name;
            }
        }

        // Tries each name as a local branch first, then as a remote-tracking branch, so "main"
        // beats "master" only when it exists in either form.
        foreach (var candidate in new[] { "main", "master" })
        {
            var exists = await RunAsync(workspaceRoot, "rev-parse", new[] { "--verify", "--quiet", candidate }, cancellationToken);
            if (exists.Succeeded
                || (await RunAsync(workspaceRoot, "rev-parse", new[] { "--verify", "--quiet", $"origin/{candidate}" }, cancellationToken)).Succeeded)
            {
                return candidate;
            }
        }

        // Last resort when neither name is found, so base resolution always returns a branch name
        // and never fails.
        return "main";
    }

    private static string BuildBody(string? objective, string commits)
    {
        var builder = new System.Text.StringBuilder();
        if (!string.IsNullOrWhiteSpace(objective))
        {
            builder.AppendLine(objective.Trim()).AppendLine();
        }

        builder.AppendLine("### Commits");
        builder.AppendLine(string.IsNullOrWhiteSpace(commits) ? "_(none listed)_" : commits);
        builder.AppendLine();
        builder.AppendLine("---");
        builder.AppendLine("_Opened by GarneTo._");
        return builder.ToString();
    }

    private async Task<(bool Succeeded, string Output, string Error)> RunAsync(
        string workingDirectory,
        string subcommand,
        IReadOnlyList<string> args,
        CancellationToken cancellationToken)
    {
        // The tool reads a JSON object with "subcommand" and "args" properties.
        var input = JsonSerializer.SerializeToElement(new { subcommand, args });
        var result = await _gitTool.ExecuteAsync(new AgentToolRequest
        {
            TaskId = "pull-request",
            ToolName = "git",
            RiskLevel = ToolRiskLevel.Medium,
            WorkingDirectory = workingDirectory,
            WorkspaceRoot = workingDirectory,
            Input = input,
            // The caller already obtained explicit per-action approval for opening this PR,
            // so the audited tool call itself runs without a second approval prompt.
            ApprovalGranted = true,
        }, cancellationToken);

        // Output is read as stdout and Error as stderr; either is empty when the tool's output
        // isn't an object holding that property as a string.
        return (result.Succeeded, ReadOutput(result.Output, "stdout"), ReadOutput(result.Output, "stderr"));
    }

    private static string ReadOutput(JsonElement output, string property)
    {
        // Anything other than an object with a string property at that name reads as empty, so
        // callers only ever see empty text, never null.
        if (output.ValueKind != JsonValueKind.Object || !output.TryGetProperty(property, out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }

        return value.GetString() ?? string.Empty;
    }

    private static PullRequestOperationResult Fail(string summary) =>
        new()
        {
            Succeeded = false,
            Summary = summary,
        };

    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// Cuts at a UTF-16 code unit count, so a title of 300 characters keeps its first 250.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max];
}
