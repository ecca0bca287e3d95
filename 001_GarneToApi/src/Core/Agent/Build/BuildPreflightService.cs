/*
 * Works out, without running anything, whether a build can run and which commands it would run.
 * AnalyzeAsync picks the build units, refuses none or too many, and asks
 * BuildExecutionEngine.PlanBuild for the commands, so the preview matches what a plain build
 * executes. Apart from cancellation, every outcome is a completed task holding a
 * BuildPreflightResult, and a not-ready one carries a single reason that
 * BrokerExecutionResolver.FromPreflight turns into the user's message.
 */
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Build;

/// <summary>
/// How a build request will run: the commands and the units they build, or why it cannot run.
/// </summary>
public sealed record BuildExecutionResolution(
    bool Executable,
    IReadOnlyList<string> Commands,
    IReadOnlyList<string> Reasons,
    bool RetryRecommended = false,
    string? LastAttemptedStep = null);

/// <summary>
/// In every result this service builds, ExecutionReady equals ExecutionResolution.Executable.
/// </summary>
public sealed record BuildPreflightResult(
    bool ExecutionReady,
    IReadOnlyList<string> BuildUnits,
    BuildExecutionResolution? ExecutionResolution);

/// <summary>
/// Before a build runs: finds the workspace's build units (a chosen solution or project wins,
/// then the relevant files that are units, then discovery) and plans the commands that build them.
/// </summary>
public sealed class BuildPreflightService
{
    private readonly BuildPreflightOptions _options;

    public BuildPreflightService(BuildPreflightOptions? options = null)
    {
        _options = options ?? new BuildPreflightOptions();
    }

    public Task<BuildPreflightResult> AnalyzeAsync(
        string? sessionId,
        string input,
        string? workspaceRoot,
        IReadOnlyList<string> relevantFiles,
        string? selectedProject,
        string? selectedSolution,
        string? selectedBuildProfile,
        TaskType taskType,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked only here; the rest of the method runs synchronously.
        cancellationToken.ThrowIfCancellationRequested();
        if (!_options.Enabled)
        {
            // With preflight switched off the build is reported ready with no units and no
            // commands, so nothing holds it up.
            return Task.FromResult(new BuildPreflightResult(true, [], new BuildExecutionResolution(true, [], [])));
        }

        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
        {
            return Task.FromResult(NotReady([], "No workspace folder is open to build."));
        }

        var units = ResolveUnits(workspaceRoot, relevantFiles, selectedProject, selectedSolution);
        if (units.Count == 0)
        {
            return Task.FromResult(NotReady(units, "No solution, project or package manifest was found in the workspace."));
        }

        // For example, with MaxBuildUnits 5 a workspace of 7 units is not ready; the units are
        // still returned so they can be listed for the person to choose from.
        if (units.Count > _options.MaxBuildUnits)
        {
            return Task.FromResult(NotReady(units,
                $"The workspace has {units.Count} build units (more than {_options.MaxBuildUnits}); choose the solution or project to build."));
        }

        // Each planned check becomes "FileName Arguments"; a selected build profile only changes
        // the dotnet checks.
        var commands = BuildExecutionEngine.PlanBuild(workspaceRoot, units, selectedBuildProfile)
            .Select(check => $"{check.FileName} {check.Arguments}")
            .ToArray();
        if (commands.Length == 0)
        {
            return Task.FromResult(NotReady(units, "None of the build units declares a build."));
        }

        return Task.FromResult(new BuildPreflightResult(true, units, new BuildExecutionResolution(true, commands, [])));
    }

    private IReadOnlyList<string> ResolveUnits(
        string workspaceRoot,
        IReadOnlyList<string> relevantFiles,
        string? selectedProject,
        string? selectedSolution)
    {
        // A solution wins over a project; the choice is taken as given, with only its slashes
        // normalized and no check on disk.
        var selected = selectedSolution ?? selectedProject;
        if (!string.IsNullOrWhiteSpace(selected))
        {
            return [selected.Replace('\\', '/')];
        }

        // Only .sln and .csproj files among the relevant files count here; a package.json is found
        // only through discovery.
        var relevantUnits = relevantFiles
            .Where(file => file.EndsWith(".sln", StringComparison.OrdinalIgnoreCase)
                || file.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
            .Select(file => file.Replace('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return relevantUnits.Length > 0
            ? relevantUnits
            : BuildUnitDiscovery.Discover(workspaceRoot, _options.MaxDiscoveryDepth);
    }

    /// <summary>
    /// "build_preflight" is the same string as AgentStages.BuildPreflight, and RetryRecommended
    /// keeps its default of false.
    /// </summary>
    private static BuildPreflightResult NotReady(IReadOnlyList<string> units, string reason)
        => new(false, units, new BuildExecutionResolution(false, [], [reason], LastAttemptedStep: "build_preflight"));
}
