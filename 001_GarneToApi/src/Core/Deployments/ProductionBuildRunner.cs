/*
 * Makes a workspace production-ready before publishing by finding an npm project with a build
 * script and running its build through the injected command runner. RunAsync reports one of four
 * outcomes: nothing to build, which succeeds without running; the build could not run; the build
 * failed, with the tail of its output; or success. The project search tries the workspace root
 * first, then a fixed list of frontend subdirectories, and stops at the first one whose
 * package.json has a scripts object with a build entry.
 */
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Usage;

namespace GarneTo.Api.Core.Deployments;

/// <summary>
/// The outcome of making a workspace production-ready before publishing. A project with no
/// build script succeeds with nothing to build, so publishing a plain static page needs no
/// toolchain at all.
/// </summary>
public sealed record ProductionBuildResult(
    bool Succeeded,
    bool Ran,
    string Message,
    string? Output = null);

public sealed class ProductionBuildRunner(
    IBuildCommandRunner runner,
    ILogger<ProductionBuildRunner> logger)
{
    private static readonly string[] CandidateSubdirectories =
        ["", "FrontEnd", "frontend", "client", "web", "app"];

    private readonly IBuildCommandRunner _runner = runner;
    private readonly ILogger<ProductionBuildRunner> _logger = logger;

    public async Task<ProductionBuildResult> RunAsync(
        string workspaceRoot,
        CancellationToken cancellationToken)
    {
        var buildDirectory = FindBuildableProject(workspaceRoot);
        if (buildDirectory is null)
        {
            return new ProductionBuildResult(
                true,
                false,
                "No build script was found; publishing the files as they are.");
        }

        // The runner takes the working directory relative to the workspace with forward slashes,
        // and a project at the workspace root itself maps "." to an empty string.
        var relativeDirectory = Path.GetRelativePath(workspaceRoot, buildDirectory)
            .Replace('\\', '/');
        // On Windows the command is passed to cmd.exe with /c so the shell resolves npm; elsewhere
        // npm is started directly with "run build".
        var check = new BuildCheck(
            Label: "npm run build",
            FileName: OperatingSystem.IsWindows() ? "cmd.exe" : "npm",
            Arguments: OperatingSystem.IsWindows() ? "/c npm run build" : "run build",
            RelativeWorkingDirectory: relativeDirectory == "." ? string.Empty : relativeDirectory,
            InstallsDependencies: false,
            BlocksDependents: false,
            Component: ScaffoldCheckComponent.Project,
            Phase: RunPhase.Build);
        var outcome = await _runner.RunAsync(check, workspaceRoot, cancellationToken)
            .ConfigureAwait(false);
        // Not executed means the runner skipped the command, so Ran is false and the runner's skip
        // reason is passed to the caller.
        if (!outcome.Executed)
        {
            return new ProductionBuildResult(
                false,
                false,
                $"The build could not run on this machine: {outcome.SkipReason}");
        }
        // A nonzero exit is a failed build that did run, so Ran is true and the last lines of
        // output are attached for the caller.
        if (outcome.ExitCode != 0)
        {
            _logger.LogInformation(
                "Production build failed for publishing. workspace={Workspace} exit={Exit}",
                workspaceRoot,
                outcome.ExitCode);
            return new ProductionBuildResult(
                false,
                true,
                "The production build failed, so there is nothing to publish yet.",
                Tail(outcome.Stderr, outcome.Stdout));
        }
        return new ProductionBuildResult(true, true, "Built for production.");
    }

    /// <summary>
    /// Finds the project to build: the workspace root or the first conventional frontend
    /// subdirectory whose package.json actually declares a build script. Projects often keep
    /// the backend at the root and the site in a subdirectory.
    /// </summary>
    private static string? FindBuildableProject(string workspaceRoot)
    {
        foreach (var subdirectory in CandidateSubdirectories)
        {
            var directory = string.IsNullOrEmpty(subdirectory)
                ? workspaceRoot
                : Path.Combine(workspaceRoot, subdirectory);
            if (DeclaresBuildScript(directory)) return directory;
        }
        return null;
    }

    /// <summary>
    /// Whether the project declares an npm build script.
    /// </summary>
    private static bool DeclaresBuildScript(string directory)
    {
        var packagePath = Path.Combine(directory, "package.json");
        if (!File.Exists(packagePath)) return false;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(packagePath));
            // A package.json without scripts, with a scripts value that is not an object, or with
            // no build key does not count. Malformed JSON also counts as no build script instead
            // of throwing.
            return document.RootElement.TryGetProperty("scripts", out var scripts)
                   && scripts.ValueKind == System.Text.Json.JsonValueKind.Object
                   && scripts.TryGetProperty("build", out _);
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    private static string? Tail(string? stderr, string? stdout)
    {
        // Stderr is preferred, and stdout is used only when stderr is null, empty or whitespace.
        // For example, 30 lines of stdout and no stderr give the last 12 stdout lines. Empty lines
        // are dropped after CRLF is normalized, and with no output at all the result is an empty
        // string.
        var combined = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
        var lines = (combined ?? string.Empty)
            .Replace("\r\n", "\n")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return string.Join('\n', lines.TakeLast(12));
    }
}
