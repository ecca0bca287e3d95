using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Usage;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Runs build checks as child processes of the API host and reports the exit code, which is the only honest signal
/// a build gives, together with the output the process wrote.
/// </summary>
public sealed class ProcessBuildCommandRunner : IBuildCommandRunner
{
    private readonly TimeSpan _perCheckTimeout;
    private readonly ILogger<ProcessBuildCommandRunner>? _logger;
    private readonly string? _npmCacheRoot;

    public ProcessBuildCommandRunner(
        TimeSpan? perCheckTimeout = null,
        ILogger<ProcessBuildCommandRunner>? logger = null,
        string? npmCacheRoot = null)
    {
        _perCheckTimeout = perCheckTimeout ?? TimeSpan.FromSeconds(180);
        _logger = logger;
        _npmCacheRoot = npmCacheRoot;
    }

    public async Task<BuildCommandOutcome> RunAsync(
        BuildCheck check,
        string workspaceRoot,
        CancellationToken cancellationToken = default)
    {
        // The timing covers both the warm-cache run and any retry. Install checks are timed under
        // Install whatever their phase.
        using var phase = RunPhaseTiming.Measure(check.InstallsDependencies ? RunPhase.Install : check.Phase);

        // The cache is used offline first. The slower online resolution is paid only on the narrow
        // failure below.
        var warmCache = await RunOnceAsync(check, workspaceRoot, preferOffline: true, cancellationToken)
            .ConfigureAwait(false);

        // A warm cache whose index lost a dependency's metadata fails as though the model had written a bad
        // version. Only when the failure looks like that is the check run again with fresh registry metadata,
        // so the offline install itself is unchanged.
        if (warmCache.Executed
            && warmCache.ExitCode != 0
            && check.FileName is "npm" or "npx"
            && ScaffoldBuildPlanner.LooksLikeStaleCacheResolution(warmCache.Stdout + "\n" + warmCache.Stderr))
        {
            _logger?.LogInformation(
                "Dependency resolution failed against the warm cache; retrying with fresh registry metadata. check={Check}",
                check.Label);

            // The retry happens at most once, and its outcome is returned even if it also fails.
            var refreshed = check with
            {
                Arguments = ScaffoldBuildPlanner.WithFreshRegistryMetadata(check.Arguments),
            };

            return await RunOnceAsync(refreshed, workspaceRoot, preferOffline: false, cancellationToken)
                .ConfigureAwait(false);
        }

        return warmCache;
    }

    private async Task<BuildCommandOutcome> RunOnceAsync(
        BuildCheck check,
        string workspaceRoot,
        bool preferOffline,
        CancellationToken cancellationToken)
    {
        var workingDirectory = ResolveWorkingDirectory(workspaceRoot, check.RelativeWorkingDirectory);
        // A missing working directory is reported as a missing toolchain, not as a build failure.
        if (!Directory.Exists(workingDirectory))
        {
            return BuildCommandOutcome.ToolchainMissing(
                "working directory not found: " + workingDirectory);
        }

        var (fileName, arguments) = ResolveLauncher(check);
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = ProcessTextEncoding.Instance,
            StandardErrorEncoding = ProcessTextEncoding.Instance,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // Check-supplied variables are applied first, so the npm settings below override any with
        // the same name.
        foreach (var (name, value) in check.Environment ?? new Dictionary<string, string>())
        {
            startInfo.Environment[name] = value;
        }

        // Applies only when a cache root is configured. Otherwise npm uses its own defaults.
        if (check.FileName is "npm" or "npx" && !string.IsNullOrWhiteSpace(_npmCacheRoot))
        {
            Directory.CreateDirectory(_npmCacheRoot);
            startInfo.Environment["NPM_CONFIG_CACHE"] = _npmCacheRoot;
            startInfo.Environment["NPM_CONFIG_PREFER_OFFLINE"] = preferOffline ? "true" : "false";
            if (!preferOffline)
            {
                startInfo.Environment["NPM_CONFIG_PREFER_ONLINE"] = "true";
            }
            startInfo.Environment["NPM_CONFIG_AUDIT"] = "false";
            startInfo.Environment["NPM_CONFIG_FUND"] = "false";
        }

        using var process = new Process { StartInfo = startInfo };
        try
        {
            process.Start();
        }
        catch (Win32Exception ex)
        {
            _logger?.LogInformation(
                "Build check toolchain missing. tool={Tool} reason={Reason}", check.FileName, ex.Message);
            return BuildCommandOutcome.ToolchainMissing(
                check.FileName + " is not available on this host");
        }

        // Both streams are drained concurrently before waiting, so a full pipe buffer cannot stall
        // the child.
        var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A per-check timeout overrides the default of 180 seconds.
        var budget = check.Timeout ?? _perCheckTimeout;
        timeoutCts.CancelAfter(budget);

        try
        {
            await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            TryKill(process);
            var timedOutOutput = await SafeRead(stdoutTask);
            return BuildCommandOutcome.Timeout(
                124,
                timedOutOutput,
                $"Build check timed out after {budget.TotalSeconds:N0}s.");
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation kills the process tree and propagates.
            TryKill(process);
            throw;
        }

        var stdout = await SafeRead(stdoutTask);
        var stderr = await SafeRead(stderrTask);
        return BuildCommandOutcome.Ran(process.ExitCode, stdout, stderr);
    }

    /// <summary>
    /// On Windows the scaffold's tools are command shims (npm.cmd, dotnet.exe resolves directly). A .cmd file cannot
    /// be started without cmd.exe, and UseShellExecute=false with a .cmd FileName throws, so tools that ship as
    /// batch shims are launched through the shell. Everywhere else the tool is executed directly.
    /// </summary>
    private static (string FileName, string Arguments) ResolveLauncher(BuildCheck check)
    {
        if (OperatingSystem.IsWindows() && RequiresShell(check.FileName))
        {
            // /d skips AutoRun commands, and /s with outer quotes keeps the inner command line
            // intact. For example, npm with "run build" becomes: cmd.exe /d /s /c "npm run build".
            return ("cmd.exe", $"/d /s /c \"{check.FileName} {check.Arguments}\"");
        }

        return (check.FileName, check.Arguments);
    }

    private static bool RequiresShell(string fileName) => fileName switch
    {
        "npm" or "npx" or "mvn" or "docker" or "gradle" or "yarn" or "pnpm" => true,
        _ => false,
    };

    private static string ResolveWorkingDirectory(string workspaceRoot, string? relative)
    {
        var root = Path.GetFullPath(workspaceRoot);
        if (string.IsNullOrWhiteSpace(relative))
        {
            return root;
        }

        return Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
    }

    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                // The whole tree is killed because shell-launched tools spawn children. It then
                // waits up to five seconds for exit.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(TimeSpan.FromSeconds(5));
            }
        }
        catch
        {
            // The process may have exited between the check and the kill. Nothing to recover from here; the
            // outcome is reported either way.
        }
    }

    /// <summary>
    /// A failed or cancelled read yields empty output instead of masking the outcome.
    /// </summary>
    private static async Task<string> SafeRead(Task<string> readTask)
    {
        try
        {
            return await readTask.ConfigureAwait(false);
        }
        catch
        {
            return string.Empty;
        }
    }
}
