/*
 * Runs the workspace's API on this machine and probes it. FindStart picks the command: the first
 * web .csproj through `dotnet run`, otherwise a package.json whose start script is not a browser
 * dev server, through `npm start`. ProbeAsync then checks the tool, picks a loopback port and
 * starts the process with that address. It polls until the API answers, the process exits or
 * StartTimeout passes, then checks the contract endpoints. Output from both streams goes into one
 * shared buffer, whose tail is reported on a failed start, and the finally block always kills the
 * process tree.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Recovery.Templates;
using Microsoft.Extensions.Logging;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Starts a separate copy of the app's API straight on this machine — an ASP.NET Core project
/// through `dotnet run`, a Node server through `npm start` — on a free loopback port, waits for it
/// to answer, calls the contract's endpoints, and stops it. A workspace with neither is not its
/// stack.
/// </summary>
public sealed class LocalRunProbe : IScaffoldRunProbe
{
    /// <summary>
    /// Bounds the whole wait for the first answer, including any restore and compile that `dotnet
    /// run` does before listening.
    /// </summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(120);

    private readonly IScaffoldToolAvailability _tools;
    private readonly ILogger<LocalRunProbe>? _logger;

    public LocalRunProbe(IScaffoldToolAvailability? tools = null, ILogger<LocalRunProbe>? logger = null)
    {
        _tools = tools ?? new PathScaffoldToolAvailability();
        _logger = logger;
    }

    public async Task<ScaffoldRunReport> ProbeAsync(string workspaceRoot, CancellationToken cancellationToken = default,
        Func<ScaffoldProgress, Task>? onProgress = null, IReadOnlyList<ScaffoldApiEndpoint>? contractEndpoints = null)
    {
        // No web project and no server package means this probe does not apply, which is not the
        // same as a failure.
        var start = FindStart(workspaceRoot);
        if (start is null)
        {
            return ScaffoldRunReport.NotApplicable();
        }

        // Checked before starting so a missing tool is reported as unavailable rather than as a
        // crash; a Win32Exception from Start is mapped to the same report below.
        if (!_tools.IsAvailable(start.Value.Tool))
        {
            return ScaffoldRunReport.ToolUnavailable(start.Value.ToolName);
        }

        var port = ScaffoldProbeSupport.FreeLoopbackPort();
        var address = $"http://127.0.0.1:{port}";
        var arguments = start.Value.Arguments.Replace("{address}", address);
        // npm ships as a batch shim on Windows, which only starts through the shell.
        var startInfo = new ProcessStartInfo(
            OperatingSystem.IsWindows() && start.Value.Tool == "npm" ? "cmd.exe" : start.Value.Tool,
            OperatingSystem.IsWindows() && start.Value.Tool == "npm" ? $"/d /s /c \"npm {arguments}\"" : arguments)
        {
            WorkingDirectory = Path.Combine(workspaceRoot, start.Value.Directory),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // Both stacks' variables are set whatever the stack, so one ProcessStartInfo serves either
        // start command.
        startInfo.Environment["ASPNETCORE_URLS"] = address;
        startInfo.Environment["ASPNETCORE_ENVIRONMENT"] = "Development";
        startInfo.Environment["PORT"] = port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        startInfo.Environment["HOST"] = "127.0.0.1";

        var output = new StringBuilder();
        using var process = new Process { StartInfo = startInfo };
        // The two handlers can run at the same time on different threads, so appends share a lock.
        // A null Data marks the end of that stream and is skipped.
        process.OutputDataReceived += (_, line) => { if (line.Data is not null) lock (output) output.AppendLine(line.Data); };
        process.ErrorDataReceived += (_, line) => { if (line.Data is not null) lock (output) output.AppendLine(line.Data); };
        if (onProgress is not null)
        {
            await onProgress(ScaffoldProgress.Build($"Starting the API on {address}…")).ConfigureAwait(false);
        }

        try
        {
            // The handlers are attached before BeginOutputReadLine and BeginErrorReadLine, so no
            // early line is lost.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var deadline = DateTime.UtcNow + StartTimeout;
            var listening = false;
            // The exit check ends the wait as soon as a crashed API stops, instead of polling for
            // the full 120 seconds. A cancelled Delay throws, and the finally block still kills
            // the process.
            while (DateTime.UtcNow < deadline && !process.HasExited)
            {
                if (await ScaffoldProbeSupport.AnswersAsync(client, address, cancellationToken).ConfigureAwait(false))
                {
                    listening = true;
                    break;
                }

                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            }

            if (!listening)
            {
                string log;
                lock (output) log = output.ToString();
                // ExitCode is read only after HasExited is true, because reading it from a running
                // process throws.
                var what = process.HasExited
                    ? $"The API stopped while starting (exit code {process.ExitCode})"
                    : $"The API did not start answering on {address} within {StartTimeout.TotalSeconds:0} seconds";
                return ScaffoldRunReport.WithFailures([new ScaffoldRunFailure(what, ScaffoldProbeSupport.Tail(log))], address);
            }

            if (onProgress is not null)
            {
                await onProgress(ScaffoldProgress.ApiReady($"The API answers on {address}.")).ConfigureAwait(false);
            }

            // The endpoint checks reuse the same client, so each request is capped at 10 seconds.
            var failures = await ScaffoldProbeSupport.CheckEndpointsAsync(client, address, contractEndpoints, onProgress, cancellationToken).ConfigureAwait(false);
            return ScaffoldRunReport.WithFailures(failures, address);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            _logger?.LogWarning(ex, "The API could not be started.");
            return ScaffoldRunReport.ToolUnavailable(start.Value.ToolName);
        }
        finally
        {
            try
            {
                if (!process.HasExited)
                {
                    // The whole tree is killed so child processes the tool launched, such as the
                    // app under `dotnet run` or node under npm, do not keep the port open.
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (InvalidOperationException)
            {
                // Never started, or already gone.
            }
        }
    }

    /// <summary>How to start the workspace's API: a web .csproj first, then a Node server package.</summary>
    internal static (string Tool, string ToolName, string Arguments, string Directory)? FindStart(string workspaceRoot)
    {
        // The first matching project in FindFiles' order wins, and any web .csproj is chosen
        // before any package.json is looked at.
        foreach (var project in ScaffoldProbeSupport.FindFiles(workspaceRoot, path => path.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)))
        {
            var content = File.ReadAllText(Path.Combine(workspaceRoot, project));
            if (content.Contains("Microsoft.NET.Sdk.Web", StringComparison.OrdinalIgnoreCase))
            {
                var directory = Path.GetDirectoryName(project) ?? string.Empty;
                // The doubled braces yield a literal {address} for ProbeAsync to replace. For
                // "backend/Api/Api.csproj", Directory is "backend/Api" and --project names just
                // "Api.csproj".
                return ("dotnet", ".NET SDK", $"run --project \"{Path.GetFileName(project)}\" --urls {{address}}", directory);
            }
        }

        // The file name must match "package.json" exactly, with the same letter case.
        foreach (var manifest in ScaffoldProbeSupport.FindFiles(workspaceRoot, path => Path.GetFileName(path) == "package.json"))
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(workspaceRoot, manifest)));
                // A server package starts with "npm start"; a browser app's dev server is not an API.
                if (document.RootElement.TryGetProperty("scripts", out var scripts)
                    && scripts.TryGetProperty("start", out var startScript)
                    && startScript.GetString() is { } command
                    && !command.Contains("vite", StringComparison.OrdinalIgnoreCase)
                    && !command.Contains("react-scripts", StringComparison.OrdinalIgnoreCase)
                    && !command.Contains("next", StringComparison.OrdinalIgnoreCase))
                {
                    // The manifest's folder becomes the working directory; an empty string means
                    // the workspace root.
                    return ("npm", "Node.js", "start", Path.GetDirectoryName(manifest) ?? string.Empty);
                }
            }
            catch (JsonException)
            {
                // An unreadable manifest names no server.
            }
        }

        return null;
    }
}
