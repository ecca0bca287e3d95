/*
 * Runs a single git command for the agent, after a policy has checked it. Each derived tool turns
 * the request's JSON input into a subcommand and arguments, and GitCommandPolicy decides whether
 * it may run and whether approval is needed. The policy also supplies the subcommand and arguments
 * that are finally executed. The base class starts git in the working directory with terminal
 * prompts turned off and a fixed two-minute timeout, then returns stdout, stderr and the exit
 * code. Bad input, refusals, timeouts and start-up errors all come back as failed results instead
 * of exceptions.
 */
using System.Diagnostics;
using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Tools.Git;

/// <summary>
/// Runs one git invocation in the request's working directory under <see cref="GitCommandPolicy"/>:
/// a denied invocation never runs, and one that needs approval runs only when the request carries
/// it. Output: subcommand, args, operationClass, stdout, stderr, exitCode.
/// </summary>
public abstract class GitToolBase : IAgentTool
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public abstract string ToolName { get; }

    public virtual ToolRiskLevel RiskLevel => ToolRiskLevel.Medium;

    /// <summary>The subcommand and its arguments for this request's input.</summary>
    protected abstract (string Subcommand, IReadOnlyList<string> Arguments) BuildInvocation(JsonElement input);

    /// <summary>
    /// The order is fixed: directory check, invocation, policy, approval, then the process. A
    /// refused command therefore never starts git.
    /// </summary>
    public async Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.WorkingDirectory) || !Directory.Exists(request.WorkingDirectory))
            {
                return Failed(request, "WorkingDirectory must be an existing directory for git tools.");
            }

            var (subcommand, arguments) = BuildInvocation(request.Input);
            // The decision's Subcommand and Arguments are what run later, not the raw values from
            // BuildInvocation.
            var decision = GitCommandPolicy.Classify(subcommand, arguments);
            if (!decision.Allowed)
            {
                return Failed(request, decision.Rationale);
            }

            // Approval is checked only after the policy allows the command. A denied command fails
            // even when approval was granted.
            if (decision.RequiresApproval && !request.ApprovalGranted)
            {
                return Failed(request, $"git {decision.Subcommand} needs approval before it runs: {decision.Rationale}");
            }

            // The stopwatch starts after the checks, so Duration measures only the git process.
            var stopwatch = Stopwatch.StartNew();
            var startInfo = new ProcessStartInfo("git")
            {
                WorkingDirectory = request.WorkingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Makes git fail instead of waiting for credentials on a terminal that no one can
            // answer.
            startInfo.Environment["GIT_TERMINAL_PROMPT"] = "0";
            // ArgumentList passes each argument unquoted and separate, so a commit message or path
            // with spaces stays a single argument.
            startInfo.ArgumentList.Add(decision.Subcommand);
            foreach (var argument in decision.Arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The timeout is fixed at 120 seconds and does not come from the input.
            timeout.CancelAfter(TimeSpan.FromSeconds(120));
            using var process = Process.Start(startInfo)!;
            // Both streams are read while git is running, so large output cannot fill a pipe and
            // stall it.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var stderrTask = process.StandardError.ReadToEndAsync(timeout.Token);
            // A timeout or caller cancellation throws here and is turned into a failed result by
            // the first catch below.
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            var stdout = await stdoutTask.ConfigureAwait(false);
            var stderr = await stderrTask.ConfigureAwait(false);
            var succeeded = process.ExitCode == 0;
            return new AgentToolResult
            {
                RequestId = request.RequestId,
                ToolName = request.ToolName,
                Succeeded = succeeded,
                ExitCode = process.ExitCode,
                Observation = succeeded ? $"git {decision.Subcommand} completed." : $"git {decision.Subcommand} exited with code {process.ExitCode}.",
                ErrorMessage = succeeded ? null : stderr,
                Output = JsonSerializer.SerializeToElement(new
                {
                    subcommand = decision.Subcommand,
                    args = decision.Arguments,
                    operationClass = decision.OperationClass.ToString(),
                    stdout,
                    stderr,
                    exitCode = process.ExitCode
                }, JsonOptions),
                Duration = stopwatch.Elapsed
            };
        }
        catch (OperationCanceledException)
        {
            return Failed(request, "git timed out or was cancelled.");
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            // Win32Exception covers git not being found or not starting. InvalidOperationException
            // also covers missing required input thrown by BuildInvocation.
            return Failed(request, exception.Message);
        }
    }

    /// <summary>
    /// Returns null when the input is not an object, the key is absent, or the value is not a
    /// string.
    /// </summary>
    protected static string? GetString(JsonElement input, string name)
        => input.ValueKind == JsonValueKind.Object && input.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Non-string array items are dropped silently, and a missing or non-array value gives an empty
    /// list.
    /// </summary>
    protected static IReadOnlyList<string> GetStrings(JsonElement input, string name)
        => input.ValueKind == JsonValueKind.Object && input.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!).ToArray()
            : Array.Empty<string>();

    protected static bool GetBool(JsonElement input, string name)
        => input.ValueKind == JsonValueKind.Object && input.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>"--" then the paths, so a path is never read as an option.</summary>
    protected static IEnumerable<string> Paths(JsonElement input)
    {
        var paths = GetStrings(input, "paths");
        // ["a.cs", "b.cs"] becomes ["--", "a.cs", "b.cs"]. No paths give an empty sequence, not a
        // lone "--".
        return paths.Count == 0 ? Array.Empty<string>() : new[] { "--" }.Concat(paths);
    }

    private static AgentToolResult Failed(AgentToolRequest request, string reason) => new()
    {
        RequestId = request.RequestId,
        ToolName = request.ToolName,
        Succeeded = false,
        Observation = reason,
        ErrorMessage = reason
    };
}

/// <summary>
/// The input is ignored, and the command is always status --short --branch.
/// </summary>
public sealed class GitStatusTool : GitToolBase
{
    public override string ToolName => "GitStatus";
    public override ToolRiskLevel RiskLevel => ToolRiskLevel.Low;
    protected override (string, IReadOnlyList<string>) BuildInvocation(JsonElement input) => ("status", new[] { "--short", "--branch" });
}

/// <summary>
/// For staged true and paths ["x"] the arguments are --staged -- x. Only a JSON true turns on
/// --staged.
/// </summary>
public sealed class GitDiffTool : GitToolBase
{
    public override string ToolName => "GitDiff";
    public override ToolRiskLevel RiskLevel => ToolRiskLevel.Low;
    protected override (string, IReadOnlyList<string>) BuildInvocation(JsonElement input)
        => ("diff", (GetBool(input, "staged") ? new[] { "--staged" } : Array.Empty<string>()).Concat(Paths(input)).ToArray());
}

public sealed class GitBranchTool : GitToolBase
{
    public override string ToolName => "GitBranch";
    public override ToolRiskLevel RiskLevel => ToolRiskLevel.Low;
    protected override (string, IReadOnlyList<string>) BuildInvocation(JsonElement input) => ("branch", new[] { "--list" });
}

/// <summary>
/// Runs switch -c &lt;name&gt;, which creates the branch and checks it out. A missing name fails
/// before the policy is consulted.
/// </summary>
public sealed class GitCreateBranchTool : GitToolBase
{
    public override string ToolName => "GitCreateBranch";
    protected override (string, IReadOnlyList<string>) BuildInvocation(JsonElement input)
        => ("switch", new[] { "-c", GetString(input, "name") ?? throw new InvalidOperationException("Input property 'name' is required.") });
}

/// <summary>
/// With no paths the command is add --all, which stages every change. With paths it is add --
/// &lt;paths&gt;.
/// </summary>
public sealed class GitAddTool : GitToolBase
{
    public override string ToolName => "GitAdd";
    protected override (string, IReadOnlyList<string>) BuildInvocation(JsonElement input)
    {
        var paths = Paths(input).ToArray();
        return ("add", paths.Length == 0 ? new[] { "--all" } : paths);
    }
}

/// <summary>
/// A missing message throws, so git is never started without -m text.
/// </summary>
public sealed class GitCommitTool : GitToolBase
{
    public override string ToolName => "GitCommit";
    protected override (string, IReadOnlyList<string>) BuildInvocation(JsonElement input)
        => ("commit", new[] { "-m", GetString(input, "message") ?? throw new InvalidOperationException("Input property 'message' is required.") });
}

/// <summary>
/// Source "HEAD" with no paths gives restore --source HEAD -- ., which restores the whole tree.
/// Paths already start with "--" from Paths.
/// </summary>
public sealed class GitRestoreTool : GitToolBase
{
    public override string ToolName => "GitRestore";
    protected override (string, IReadOnlyList<string>) BuildInvocation(JsonElement input)
    {
        var source = GetString(input, "source");
        var paths = Paths(input).ToArray();
        return ("restore", (source is null ? Array.Empty<string>() : new[] { "--source", source })
            .Concat(paths.Length == 0 ? new[] { "--", "." } : paths)
            .ToArray());
    }
}

/// <summary>
/// The count defaults to 20 and is clamped to 1..200: 500 becomes 200, and a string "5" is not a
/// Number, so it falls back to 20.
/// </summary>
public sealed class GitLogTool : GitToolBase
{
    public override string ToolName => "GitLog";
    public override ToolRiskLevel RiskLevel => ToolRiskLevel.Low;
    protected override (string, IReadOnlyList<string>) BuildInvocation(JsonElement input)
        => ("log", new[] { "--oneline", "-n", Math.Clamp(input.ValueKind == JsonValueKind.Object && input.TryGetProperty("count", out var count) && count.ValueKind == JsonValueKind.Number && count.TryGetInt32(out var n) ? n : 20, 1, 200).ToString() });
}

/// <summary>
/// Shows the changed-file summary of the revision, which defaults to HEAD.
/// </summary>
public sealed class GitShowTool : GitToolBase
{
    public override string ToolName => "GitShow";
    public override ToolRiskLevel RiskLevel => ToolRiskLevel.Low;
    protected override (string, IReadOnlyList<string>) BuildInvocation(JsonElement input)
        => ("show", new[] { "--stat", GetString(input, "revision") ?? "HEAD" });
}

/// <summary>
/// The general "git" gateway: input {subcommand, args} or {command: "git ..."}; every call is
/// classified by the policy first.
/// </summary>
public sealed class GitCommandTool : GitToolBase
{
    /// <summary>
    /// Takes either a full command line or separate fields. A command string is split by the
    /// policy's ClassifyCommandLine, and its result is classified again in ExecuteAsync.
    /// </summary>
    public override string ToolName => "git";
    protected override (string, IReadOnlyList<string>) BuildInvocation(JsonElement input)
    {
        var command = GetString(input, "command");
        if (command is not null)
        {
            var decision = GitCommandPolicy.ClassifyCommandLine(command);
            return (decision.Subcommand, decision.Arguments);
        }

        // With neither command nor subcommand given, an empty subcommand is passed to the policy,
        // which decides what happens.
        return (GetString(input, "subcommand") ?? string.Empty, GetStrings(input, "args"));
    }
}
