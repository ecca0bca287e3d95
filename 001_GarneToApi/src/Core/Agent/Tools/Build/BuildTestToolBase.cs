/*
 * Runs one build, test or check command for the workspace named by the request and reports how it
 * went. ExecuteAsync checks the working directory, indexes the workspace, builds a project graph
 * from .NET projects and packages, and asks the derived tool through ResolveCommand for a
 * BuildCommandSpec. The Find helpers choose a target project from the input's changedFiles or fall
 * back to a default, and DotNet and Npm turn that target into a spec. A dry run stops before any
 * process starts. Otherwise the command runs under a timeout and its output is parsed into
 * diagnostics.
 */
using System.Diagnostics;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Diagnostics;
using GarneTo.Api.Core.Agent.Workspace;
using GarneTo.Api.Core.Agent.Workspace.Dependencies;

namespace GarneTo.Api.Core.Agent.Tools.Build;

/// <summary>
/// Shared run for the build, test and check tools: index the workspace, let the tool pick its
/// project and command, run it, and return its output with the diagnostics parsed from it.
/// Input: changedFiles (narrows the project), dryRun (only resolve the command), timeoutSeconds.
/// </summary>
public abstract class BuildTestToolBase : IAgentTool
{
    /// <summary>
    /// Web defaults give camelCase property names in the serialized Output, such as
    /// workingDirectory and targetPath.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public abstract string ToolName { get; }

    public virtual ToolRiskLevel RiskLevel => ToolRiskLevel.Medium;

    /// <summary>
    /// Called once per run after indexing and before dryRun is checked, so a dry run reports the
    /// same command a real run would start. Implementations are expected to use the Find helpers
    /// with DotNet or Npm.
    /// </summary>
    protected abstract BuildCommandSpec ResolveCommand(AgentToolRequest request, WorkspaceIndex workspaceIndex, ProjectGraph projectGraph);

    public async Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Checked before indexing, so a missing or blank directory fails at once with nothing
            // indexed.
            if (string.IsNullOrWhiteSpace(request.WorkingDirectory) || !Directory.Exists(request.WorkingDirectory))
            {
                return Failed(request, "WorkingDirectory must be an existing workspace root.");
            }

            // The root is normalized once, and the indexer, both graph builders and ResolveCommand
            // all receive that same full path.
            var root = Path.GetFullPath(request.WorkingDirectory);
            var index = new WorkspaceIndexer().Build(root, cancellationToken);
            // The .NET graph and the package graph are merged, so ResolveCommand and the Find
            // helpers see .NET projects and npm packages together.
            var graph = new DotNetProjectGraphBuilder().Build(root, index, cancellationToken)
                .Merge(new PackageGraphBuilder().Build(root, index, cancellationToken));
            var spec = ResolveCommand(request, index, graph);

            // Only a JSON true counts as a dry run. A string "true" or a missing key runs the
            // command.
            if (GetBool(request.Input, "dryRun"))
            {
                return new AgentToolResult
                {
                    RequestId = request.RequestId,
                    ToolName = request.ToolName,
                    Succeeded = true,
                    Observation = $"Dry run: would run {spec.FileName} {spec.Arguments}.",
                    Output = JsonSerializer.SerializeToElement(new { command = spec.FileName + " " + spec.Arguments, spec.WorkingDirectory, spec.TargetPath, dryRun = true }, JsonOptions),
                    Duration = stopwatch.Elapsed
                };
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The default is 600 seconds, clamped to 1..1800: 0 becomes 1, 5000 becomes 1800, and
            // a string "30" is not a Number, so it falls back to 600. The linked source also fires
            // when the caller cancels.
            timeout.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(GetInt(request.Input, "timeoutSeconds", 600), 1, 1800)));
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo(spec.FileName, spec.Arguments)
                {
                    WorkingDirectory = spec.WorkingDirectory,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            process.Start();
            // Both streams are read while the process is still running, so a full output pipe
            // cannot hold the child up while it waits for a reader.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var stderrTask = process.StandardError.ReadToEndAsync(timeout.Token);
            try
            {
                // Either the timeout or the caller's token ends this wait with
                // OperationCanceledException.
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The whole process tree is killed because the command may have started children.
                // InvalidOperationException is ignored because it is raised when the process has
                // already exited.
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                // A cancelled run is returned as a failed result here, not rethrown.
                return Failed(request, $"{spec.FileName} {spec.Arguments} timed out or was cancelled.");
            }

            // The process has exited, so awaiting the read tasks yields its complete output.
            var stdout = await stdoutTask.ConfigureAwait(false);
            var stderr = await stderrTask.ConfigureAwait(false);
            // dotnet build and test output is parsed as one text with stderr after stdout. Every
            // other kind goes to the npm parser with the two streams kept apart.
            var diagnostics = spec.Kind is BuildCommandKind.DotNetBuild or BuildCommandKind.DotNetTest
                ? new DotNetDiagnosticParser().Parse(stdout + "\n" + stderr)
                : new NpmDiagnosticParser().Parse(stdout, stderr);
            // Success depends on the exit code alone. Diagnostics are reported, but they do not
            // change success.
            var succeeded = process.ExitCode == 0;
            return new AgentToolResult
            {
                RequestId = request.RequestId,
                ToolName = request.ToolName,
                Succeeded = succeeded,
                ExitCode = process.ExitCode,
                Observation = succeeded
                    ? $"{ToolName} succeeded."
                    : $"{ToolName} failed with exit code {process.ExitCode} and {diagnostics.Count} diagnostic(s).",
                ErrorMessage = succeeded ? null : Tail(stderr.Length > 0 ? stderr : stdout),
                Output = JsonSerializer.SerializeToElement(new
                {
                    command = spec.FileName + " " + spec.Arguments,
                    spec.WorkingDirectory,
                    spec.TargetPath,
                    exitCode = process.ExitCode,
                    stdout = Tail(stdout),
                    stderr = Tail(stderr),
                    diagnostics
                }, JsonOptions),
                Duration = stopwatch.Elapsed
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return Failed(request, exception.Message);
        }
    }

    /// <summary>The non-test .NET project holding the first changed file, else the likeliest API project.</summary>
    protected static ProjectNode? FindBackendProject(ProjectGraph projectGraph, AgentToolRequest request)
    {
        // Candidates are projects that are neither UI packages nor test projects.
        var backends = projectGraph.Projects.Where(project => project.Kind != ProjectKind.Ui && !project.IsTestProject).ToArray();
        // The first changed file that maps to a candidate wins. Otherwise the sort puts names
        // containing "Api" first and keeps graph order among ties, so for [Core, Web.Api] the
        // result is Web.Api. With no candidates the result is null.
        return ChangedFiles(request)
                   .Select(projectGraph.FindProjectForFile)
                   .FirstOrDefault(project => project is not null && backends.Contains(project))
               ?? backends.OrderByDescending(project => project.Name.Contains("Api", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
    }

    /// <summary>The test project covering the first changed file, else the first test project.</summary>
    protected static ProjectNode? FindTestProject(ProjectGraph projectGraph, AgentToolRequest request)
        => ChangedFiles(request)
               .SelectMany(projectGraph.FindLikelyTestProjects)
               .FirstOrDefault(project => project.Kind != ProjectKind.Ui)
           ?? projectGraph.Projects.FirstOrDefault(project => project.IsTestProject && project.Kind != ProjectKind.Ui);

    /// <summary>The npm package holding the first changed file, else the first package in the workspace.</summary>
    protected static ProjectNode? FindUiProject(WorkspaceIndex workspaceIndex, ProjectGraph projectGraph, AgentToolRequest request)
    {
        // Only UI-kind projects count as npm packages here.
        var packages = projectGraph.Projects.Where(project => project.Kind == ProjectKind.Ui).ToArray();
        // A changed file that maps to a non-UI project is skipped, and if no file matches, the
        // first package is used.
        return ChangedFiles(request)
                   .Select(projectGraph.FindProjectForFile)
                   .FirstOrDefault(project => project is not null && packages.Contains(project))
               ?? packages.FirstOrDefault();
    }

    /// <summary>
    /// The project path is quoted so that a path with spaces stays one argument. For verb "build"
    /// the arguments are build "&lt;path&gt;", run from the workspace root.
    /// </summary>
    protected static BuildCommandSpec DotNet(BuildCommandKind kind, string verb, ProjectNode target, string workspaceRoot)
        => new(kind, "dotnet", $"{verb} \"{target.ProjectPath}\"", workspaceRoot, target.ProjectPath);

    /// <summary>Runs an npm/npx command line in the package's directory.</summary>
    protected static BuildCommandSpec Npm(BuildCommandKind kind, string commandLine, ProjectNode target, string workspaceRoot)
    {
        // The split happens at the first space only: "npm run build" gives file "npm" and
        // arguments "run build". "npx" alone gives empty arguments.
        var parts = commandLine.Split(' ', 2);
        // Without the shell, Windows needs the ".cmd" name of the npm and npx scripts.
        var fileName = OperatingSystem.IsWindows() ? parts[0] + ".cmd" : parts[0];
        // The package directory is stored with '/' separators and is converted to the platform
        // separator before it is joined to the root.
        var directory = Path.Combine(workspaceRoot, target.ProjectDirectory.Replace('/', Path.DirectorySeparatorChar));
        return new(kind, fileName, parts.Length > 1 ? parts[1] : string.Empty, directory, target.ProjectPath);
    }

    /// <summary>
    /// Backslashes become '/', so Windows-style paths match the graph's file lookups. A missing or
    /// non-array value, or non-string items, yield nothing, and the finders then fall back to
    /// defaults.
    /// </summary>
    private static IEnumerable<string> ChangedFiles(AgentToolRequest request)
        => request.Input.ValueKind == JsonValueKind.Object
           && request.Input.TryGetProperty("changedFiles", out var files)
           && files.ValueKind == JsonValueKind.Array
            ? files.EnumerateArray().Where(file => file.ValueKind == JsonValueKind.String).Select(file => file.GetString()!.Replace('\\', '/'))
            : Array.Empty<string>();

    private static bool GetBool(JsonElement input, string name)
        => input.ValueKind == JsonValueKind.Object && input.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Only a JSON number that fits in Int32 is read. Anything else returns the fallback.
    /// </summary>
    private static int GetInt(JsonElement input, string name, int fallback)
        => input.ValueKind == JsonValueKind.Object && input.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : fallback;

    /// <summary>
    /// Keeps the last 20,000 characters: a 25,000-character output drops its first 5,000.
    /// </summary>
    private static string Tail(string text) => text.Length <= 20_000 ? text : text[^20_000..];

    /// <summary>
    /// Failure results carry no Output, exit code or Duration.
    /// </summary>
    private static AgentToolResult Failed(AgentToolRequest request, string reason) => new()
    {
        RequestId = request.RequestId,
        ToolName = request.ToolName,
        Succeeded = false,
        Observation = reason,
        ErrorMessage = reason
    };
}
