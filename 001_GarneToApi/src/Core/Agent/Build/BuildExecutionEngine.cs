/*
 * Runs a command in a workspace and collects what it printed. ExecuteAsync either turns a plain
 * build request into the checks ScaffoldBuildPlanner plans for the discovered build units, or
 * turns any other command into one check, then hands the checks in order to the injected
 * IBuildCommandRunner. PlanBuild is also what BuildPreflightService uses, so the commands a
 * preflight announces are the ones a plain build later runs. A missing workspace or an empty plan
 * comes back as a failed result without anything being run.
 */
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Build;

/// <summary>
/// Success is false when any check could not run or exited non-zero; Error then holds one message
/// per failed check, one per line.
/// </summary>
public sealed record BuildToolExecution(bool Success, string Output, string? Error);

/// <summary>What running a command gave: its result, where it ran and the units it built.</summary>
public sealed record BuildExecutionResult(
    string Command,
    string? WorkspaceRoot,
    IReadOnlyList<string> BuildUnits,
    BuildToolExecution ToolExecution);

/// <summary>
/// Runs the user's command in the workspace. A plain "build" or "dotnet build" builds every
/// discovered unit the way the scaffold build planner does; any other command runs as written.
/// </summary>
public sealed class BuildExecutionEngine
{
    /// <summary>
    /// Matched case-insensitively after the command is trimmed and loses trailing '.', '!' and '?',
    /// so "Build." and "dotnet build?" also count as a plain build.
    /// </summary>
    private static readonly string[] PlainBuildCommands = ["build", "dotnet build"];
    private readonly IBuildCommandRunner _runner;
    private readonly BuildPreflightOptions _options;

    public BuildExecutionEngine(IBuildCommandRunner runner, BuildPreflightOptions? options = null)
    {
        _runner = runner;
        _options = options ?? new BuildPreflightOptions();
    }

    public async Task<BuildExecutionResult> ExecuteAsync(
        string? workspaceRoot,
        string command,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
        {
            return Failed(command, workspaceRoot, [], "No workspace folder is open to run the command in.");
        }

        // For example "dotnet test --no-build." becomes "dotnet test --no-build"; this trimmed
        // form, not the raw command, is what gets matched and split.
        var normalized = command.Trim().TrimEnd('.', '!', '?');
        var units = new List<string>();
        IReadOnlyList<BuildCheck> checks;
        if (PlainBuildCommands.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            // The discovered units are kept in the result even when the build fails, because
            // BuildFixService restores exactly these units.
            units = BuildUnitDiscovery.Discover(workspaceRoot, _options.MaxDiscoveryDepth);
            checks = PlanBuild(workspaceRoot, units, buildProfile: null);
            if (checks.Count == 0)
            {
                return Failed(command, workspaceRoot, units, "No buildable project was found in the workspace.");
            }
        }
        else
        {
            // Split at the first space only: "dotnet test --no-build" gives FileName "dotnet" and
            // Arguments "test --no-build", a one-word command gets empty arguments, and quotes get
            // no special handling.
            var separator = normalized.IndexOf(' ');
            checks =
            [
                new BuildCheck(
                    normalized,
                    separator < 0 ? normalized : normalized[..separator],
                    separator < 0 ? string.Empty : normalized[(separator + 1)..].Trim(),
                    string.Empty,
                    InstallsDependencies: false,
                    BlocksDependents: false,
                    ScaffoldCheckComponent.Project),
            ];
        }

        var output = new List<string>();
        var errors = new List<string>();
        var success = true;
        foreach (var check in checks)
        {
            var outcome = await _runner.RunAsync(check, workspaceRoot, cancellationToken).ConfigureAwait(false);
            // Stdout is kept for failed checks too; empty outputs are dropped when the final
            // output is joined.
            output.Add(outcome.Stdout.TrimEnd());
            if (!outcome.Executed || outcome.ExitCode != 0)
            {
                success = false;
                // Stderr is trimmed and the whole message trimmed again, so a check with empty
                // stderr leaves no trailing line break after "exited with code N.".
                errors.Add(outcome.Executed
                    ? $"{check.Label} exited with code {outcome.ExitCode}.{Environment.NewLine}{outcome.Stderr.TrimEnd()}".TrimEnd()
                    : $"{check.Label} could not run: {outcome.SkipReason}");
                // Later checks still run after a failure unless the failed check blocks its
                // dependents; the user's own command never blocks, but it is the only check.
                if (check.BlocksDependents)
                {
                    break;
                }
            }
        }

        return new BuildExecutionResult(
            command,
            workspaceRoot,
            units,
            new BuildToolExecution(
                success,
                string.Join(Environment.NewLine, output.Where(text => text.Length > 0)),
                errors.Count == 0 ? null : string.Join(Environment.NewLine, errors)));
    }

    /// <summary>
    /// The build checks for the given units; a build profile becomes the dotnet configuration.
    /// </summary>
    internal static IReadOnlyList<BuildCheck> PlanBuild(string workspaceRoot, IReadOnlyList<string> units, string? buildProfile)
        => ScaffoldBuildPlanner.Plan(workspaceRoot, units)
            .Select(check => string.IsNullOrWhiteSpace(buildProfile) || check.FileName != "dotnet"
                ? check
                : check with { Arguments = $"{check.Arguments} -c \"{buildProfile}\"" })
            .ToArray();

    /// <summary>
    /// Used before anything runs, so the output is empty and only the error explains the failure.
    /// </summary>
    private static BuildExecutionResult Failed(string command, string? workspaceRoot, IReadOnlyList<string> units, string error)
        => new(command, workspaceRoot, units, new BuildToolExecution(false, string.Empty, error));
}
