/*
 * Starts a throwaway copy of the app from a snapshot of the workspace, but only after the action
 * gate approves the exact runtime, arguments, directory and provider environment. The launcher
 * does not start the app directly. It starts `dotnet` on this worker's own assembly with a Base64
 * JSON command. In that host process, `AppInstanceHostCommand.StartInfo` decodes the command,
 * checks it again and builds the real start info and environment. `OwnedAppInstance` owns the
 * running process, its captured output and the snapshot, so disposing it tears all three down.
 * Until an instance exists, each failure path disposes the snapshot itself.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Text.Json;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Tools;
using GarneTo.Api.Core.Agent.Tools.Shell;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// Holds only the approval gate, and each `StartAsync` call creates and owns its own snapshot
/// workspace, so separate launches share no state here.
/// </summary>
public sealed class AppInstanceLauncher(IActionGate gate)
{
    /// <summary>
    /// When a plan's `ReadySignal` equals this sentinel, readiness means any HTTP response at the
    /// instance's base URL rather than a line of output.
    /// </summary>
    public const string HttpReadySignal = "{http}";
    /// <summary>
    /// Refusals and failed starts come back as a null instance with a reason string. Exceptions
    /// thrown before the process exists, such as from the snapshot or the gate, dispose the
    /// snapshot and propagate.
    /// </summary>
    public async Task<AppInstanceLaunchResult> StartAsync(AppInstancePlan plan, AgentRequest request, Func<AgentStreamEvent, Task> stream, CancellationToken token, TimeSpan timeout, AppInstanceEnvironment? environment = null)
    {
        var source = request.Context?.WorkspaceRoot;
        // A missing or absent workspace root, or a request with no owner task, is rejected before
        // any snapshot is made, so there is nothing to dispose.
        if (string.IsNullOrWhiteSpace(source) || !Directory.Exists(source) || string.IsNullOrWhiteSpace(request.OwnerTaskId))
            return new AppInstanceLaunchResult(null, "workspaceUnavailable");
        // The snapshot is created before approval so the request can name exactly what runs; the
        // outer catch disposes it if anything below throws.
        var workspace = AppInstanceWorkspace.Create(source, plan.RuntimeDirectory, token);
        try
        {
            // A working directory is remapped into the snapshot at the same relative path; if
            // SafeTarget rejects it the launch stops before any approval is requested.
            var cwd = plan.WorkingDirectory is "" or "." ? workspace.WorkspaceRoot : PromotionSnapshot.SafeTarget(workspace.WorkspaceRoot, plan.WorkingDirectory, out var target) ? target : null;
            // `cwd` is null when `SafeTarget` refuses the requested directory. A directory that
            // resolves but was not copied into the snapshot is refused the same way.
            if (cwd is null || !Directory.Exists(cwd))
            {
                workspace.Dispose();
                return new AppInstanceLaunchResult(null, "instanceDirectoryOutsideCopy");
            }
            string Value(string value) => value.Replace("{port}", workspace.Port.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal).Replace("{baseUrl}", workspace.BaseUrl, StringComparison.Ordinal).Replace("{workspaceRoot}", workspace.WorkspaceRoot, StringComparison.Ordinal).Replace("{runtimeRoot}", workspace.RuntimeRoot, StringComparison.Ordinal).Replace("{dataRoot}", workspace.DataRoot, StringComparison.Ordinal);
            var rawArguments = plan.Arguments.Select(Value).ToArray();
            // Each expanded argument must be at most 4096 characters and contain no NUL. The host
            // side separately requires between 1 and 32 arguments.
            if (rawArguments.Any(arg => arg is null || arg.Length > 4096 || arg.Contains('\0')))
            {
                workspace.Dispose();
                return new AppInstanceLaunchResult(null, "invalidInstancePlan");
            }
            var envelope = new AppInstanceHostCommand(plan.Runtime, rawArguments, workspace.WorkspaceRoot, cwd, workspace.DataRoot, workspace.Port);
            // UTF-8 JSON turned into Base64 travels as one command-line argument with no quoting
            // concerns, and `StartInfo` reverses exactly these two steps.
            var encoded = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(envelope));
            // This JSON-quoted command line is only shown in the approval preview. It is never
            // executed; the process is built from the envelope instead.
            var command = plan.Runtime + " " + string.Join(" ", rawArguments.Select(argument => JsonSerializer.Serialize(argument)));
            // The approval binds the runtime, arguments, directory and provider environment
            // identity, so a change to any of them yields a different request.
            var decision = await gate.RequestAsync(new ActionRequest
            {
                ActionId = Guid.NewGuid().ToString("N"), TaskId = request.OwnerTaskId!, ConversationId = request.SessionId,
                Tool = "start_background_command", Parts = [new ActionPart(ActionCategory.RunCommand, ActionScope.OutsideWorkspace)],
                Targets = [Path.GetFullPath(source)], Sensitive = true, Risk = ActionRisk.High,
                Description = "Start a copy of the app", Rationale = "Start a copy of the app",
                Preview = new ActionPreview(JsonSerializer.Serialize(new { plan.Runtime, arguments = rawArguments, workingDirectory = Path.GetRelativePath(workspace.WorkspaceRoot, cwd), providerEnvironment = environment?.Names }), command, workspace.BaseUrl),
                PayloadHash = PromotionSnapshot.Hash(JsonSerializer.Serialize(new { plan.Runtime, rawArguments, cwd, provider = environment?.Identity })),
            }, request, stream, token);
            // A denial disposes the snapshot, since no process will ever own it.
            if (!decision.Approved)
            {
                workspace.Dispose();
                return new AppInstanceLaunchResult(null, "instanceApprovalDenied");
            }
            // The process started here is the host, not the app. It runs from the runtime root,
            // and the app's own working directory travels inside the envelope.
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = workspace.RuntimeRoot, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
            };
            if (environment is not null)
                start.Environment[AppInstanceEnvironment.HostVariable] =
                    JsonSerializer.Serialize(environment.Values);
            // These variables are removed from the environment the host would otherwise inherit
            // from this process.
            foreach (var sensitive in new[] {
                "DOTNET_STARTUP_HOOKS", "DOTNET_ADDITIONAL_DEPS", "DOTNET_CLI_TOOLS_ROOT",
                "ASPNETCORE_ENVIRONMENT", "GARNETO_BUILD_ARTIFACT_ROOT", "GARNETO_REPORT_PATH",
                "GARNETO_LOCKED_CLI_MANIFEST"
            })
                start.Environment.Remove(sensitive);
            // The worker's own assembly is the host: Program starts ProbeProcessHost.RunInstanceAsync
            // for this argument.
            start.ArgumentList.Add(System.Reflection.Assembly.GetExecutingAssembly().Location);
            start.ArgumentList.Add("--internal-instance-host");
            // The encoded envelope must follow the marker argument, because that is the argument
            // the host decodes.
            start.ArgumentList.Add(encoded);
            // The reserved port is let go just before the app starts, so the app can bind it.
            workspace.ReleasePort();
            // Startup time runs from just before the process starts until readiness, and it is
            // recorded only when the instance becomes ready.
            var clock = Stopwatch.StartNew();
            // The constructor starts the process. If it throws, the outer catch disposes the
            // snapshot and rethrows.
            var instance = new OwnedAppInstance(workspace, request.OwnerTaskId!, start, token);
            try
            {
                // The sentinel "{http}" waits for any HTTP answer on the port; any other value
                // waits for that text in the output.
                var ready = plan.ReadySignal == HttpReadySignal
                    ? await instance.WaitForHttpAsync(timeout, token)
                    : await instance.WaitForTextAsync(plan.ReadySignal, timeout, token);
                // Not ready covers three cases: the timeout passed, the process exited, or the
                // text never appeared. Disposing the instance also disposes the snapshot.
                if (!ready)
                {
                    try { await instance.DisposeAsync(); } catch { }
                    return new AppInstanceLaunchResult(null, "instanceNotReady");
                }
                clock.Stop();
                instance.StartupDurationMs = clock.Elapsed.TotalMilliseconds;
                return new AppInstanceLaunchResult(instance);
            }
            catch
            {
                // A dispose failure is swallowed so the caller still gets a reason instead of a
                // second exception.
                try
                {
                    await instance.DisposeAsync();
                }
                catch
                {
                }

                // Any failure after start disposes the instance; cancellation is reported as a
                // timeout, anything else as a failed start.
                return new AppInstanceLaunchResult(null, token.IsCancellationRequested ? "instanceTimedOut" : "instanceStartFailed");
            }
        }
        catch
        {
            // Reached only before an instance exists, because after that the inner catch turns
            // every exception into a result.
            workspace.Dispose();
            throw;
        }
    }
}

/// <summary>
/// The message passed from the launcher to the host process. Every path in it is absolute and is
/// re-resolved against `WorkspaceRoot` before use.
/// </summary>
internal sealed record AppInstanceHostCommand(
    string Runtime,
    string[] Arguments,
    string WorkspaceRoot,
    string WorkingDirectory,
    string DataRoot,
    int Port)
{
    /// <summary>
    /// Any failed check throws `InvalidDataException`. Input that is not Base64 fails earlier in
    /// the conversion, and malformed JSON fails in the deserializer.
    /// </summary>
    internal static (ProcessStartInfo Start, IReadOnlyDictionary<string, string> Environment) StartInfo(string encoded)
    {
        var command = JsonSerializer.Deserialize<AppInstanceHostCommand>(Convert.FromBase64String(encoded))
            ?? throw new InvalidDataException();
        // Only node, python and dotnet are accepted as runtimes. The port must be 1–65535, the
        // data root must resolve inside the workspace and exist, and there must be 1–32 arguments.
        if (command.Runtime is not ("node" or "python" or "dotnet") ||
            command.Port is < 1 or > 65535 ||
            !Directory.Exists(command.WorkspaceRoot) ||
            !PromotionSnapshot.SafeTarget(command.WorkspaceRoot, Path.GetRelativePath(command.WorkspaceRoot, command.DataRoot), out var dataRoot) ||
            !Directory.Exists(dataRoot) ||
            command.Arguments.Length is < 1 or > 32)
            throw new InvalidDataException();
        // A directory other than the root is resolved again through `SafeTarget`. A refusal yields
        // "", which then fails the `Directory.Exists` check below.
        var cwd = command.WorkingDirectory == command.WorkspaceRoot ? command.WorkspaceRoot :
            PromotionSnapshot.SafeTarget(command.WorkspaceRoot, Path.GetRelativePath(command.WorkspaceRoot, command.WorkingDirectory), out var target) ? target : "";
        if (!Directory.Exists(cwd)) throw new InvalidDataException();
        // With `UseShellExecute` off and `ArgumentList`, each argument reaches the runtime as one
        // item with no shell parsing.
        var start = new ProcessStartInfo(command.Runtime) { WorkingDirectory = cwd, UseShellExecute = false };
        foreach (var argument in command.Arguments) start.ArgumentList.Add(argument);
        // Home, app-data and temp variables all point under the data root, so the app's profile
        // and temp writes land inside the snapshot.
        var profile = Path.Combine(dataRoot, "profile");
        var temp = Path.Combine(dataRoot, "temp");
        Directory.CreateDirectory(profile);
        Directory.CreateDirectory(temp);
        var values = new Dictionary<string, string>
        {
            ["GARNETO_DATA_ROOT"] = dataRoot,
            ["PORT"] = command.Port.ToString(CultureInfo.InvariantCulture),
            ["GARNETO_CLI_HOME"] = Path.Combine(dataRoot, "cli"),
            ["ASPNETCORE_URLS"] = "http://127.0.0.1:" + command.Port,
            ["HOME"] = profile,
            ["USERPROFILE"] = profile,
            ["APPDATA"] = profile,
            ["LOCALAPPDATA"] = profile,
            ["DOTNET_CLI_HOME"] = profile,
            ["TEMP"] = temp,
            ["TMP"] = temp
        };
        var supplied = Environment.GetEnvironmentVariable("GARNETO_INSTANCE_ENVIRONMENT");
        // Provider values are read only when they are between 1 and 65536 characters. Entries
        // beyond 128, or a name matching a fixed key, throw rather than override the fixed values.
        if (supplied is { Length: > 0 and <= 64 * 1024 })
        {
            var provided = JsonSerializer.Deserialize<Dictionary<string, string>>(supplied) ?? throw new InvalidDataException();
            if (provided.Count > 128 || provided.Keys.Any(values.ContainsKey)) throw new InvalidDataException();
            foreach (var (name, value) in provided)
                values[name] = value;
        }
        // The environment is returned beside the start info rather than written into it.
        return (start, values);
    }
}

public sealed class OwnedAppInstance : IAsyncDisposable
{
    private readonly Process process;
    private readonly BackgroundProcess observed;
    private readonly CancellationTokenRegistration cancellation;
    /// <summary>
    /// Holds 0 until the first `DisposeAsync` swaps it to 1, so teardown runs once and
    /// `SendInputAsync` can refuse afterwards.
    /// </summary>
    private int disposed;
    internal OwnedAppInstance(AppInstanceWorkspace workspace, string taskId, ProcessStartInfo start, CancellationToken token)
    {
        Workspace = workspace;
        observed = new BackgroundProcess("instance-" + Guid.NewGuid().ToString("N"), taskId, start.FileName, start.WorkingDirectory, null, DateTimeOffset.UtcNow);
        process = new Process { StartInfo = start, EnableRaisingEvents = true };
        // Standard output and standard error lines go to the same record, flagged by the second
        // argument.
        process.OutputDataReceived += (_, line) => observed.Append(line.Data, false);
        process.ErrorDataReceived += (_, line) => observed.Append(line.Data, true);
        process.Exited += (_, _) =>
        {
            int? code = null;
            // `ExitCode` can throw inside the exit handler, and in that case the exit is recorded
            // with a null code.
            try { code = process.ExitCode; } catch (InvalidOperationException) { }
            observed.MarkExited(code, DateTimeOffset.UtcNow);
        };
        try
        {
            if (!process.Start()) throw new IOException("Instance process did not start.");
            ProcessId = process.Id;
            observed.Attach(process);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The instance is killed when the token passed at launch is cancelled, so it lives no
            // longer than the caller's task.
            cancellation = token.Register(() => observed.Kill(BackgroundTerminationReason.TaskEnded));
        }
        catch
        {
            // On a failed start, any process tree that did begin is killed and the process
            // disposed before rethrowing. `HasExited` throws if no process was ever started.
            try
            {
                if (!process.HasExited)
                    process.Kill(true);
            }
            catch (InvalidOperationException)
            {
            }
            process.Dispose();
            throw;
        }
    }
    public AppInstanceWorkspace Workspace { get; }
    public string OwnerTaskId => observed.TaskId;
    public int ProcessId { get; }
    public double StartupDurationMs { get; internal set; }
    public int? ExitCode => observed.ExitCode;
    /// <summary>
    /// The limit is 262144 characters of total output.
    /// </summary>
    public bool OutputTruncated => observed.Snapshot().TotalChars > 262144;
    public bool OutputWasRedacted => observed.HasRedactedOutput;
    public bool IsRunning => observed.IsRunning;
    public string Output => observed.ReadAll();
    public Task WaitForCompletionAsync(CancellationToken token) => process.WaitForExitAsync(token);
    /// <summary>
    /// Polls the captured output every 25 ms. If the process has exited, it first waits for the
    /// exit, bounded by the timeout, before the last check. A `TimeoutException` from that wait
    /// reaches `StartAsync` as a failed start.
    /// </summary>
    public async Task<bool> WaitForTextAsync(string text, TimeSpan timeout, CancellationToken token)
    {
        if (string.IsNullOrEmpty(text) || text.Length > 4096) throw new ArgumentException(nameof(text));
        var clock = Stopwatch.StartNew();
        while (IsRunning && clock.Elapsed < timeout)
        {
            token.ThrowIfCancellationRequested();
            if (Output.Contains(text, StringComparison.Ordinal)) return true;
            await Task.Delay(25, token);
        }
        if (!IsRunning) await process.WaitForExitAsync(token).WaitAsync(timeout, token);
        return Output.Contains(text, StringComparison.Ordinal);
    }
    /// <summary>
    /// Any response counts as ready, including error statuses, because `GetAsync` does not throw on
    /// status. Refused connections and the 2-second per-request timeout are retried every 100 ms
    /// until exit or timeout.
    /// </summary>
    public async Task<bool> WaitForHttpAsync(TimeSpan timeout, CancellationToken token)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        var clock = Stopwatch.StartNew();
        while (IsRunning && clock.Elapsed < timeout)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                using var response = await http.GetAsync(Workspace.BaseUrl, HttpCompletionOption.ResponseHeadersRead, token);
                return true;
            }
            catch (HttpRequestException)
            {
            }
            catch (TaskCanceledException) when (!token.IsCancellationRequested)
            {
            }
            await Task.Delay(100, token);
        }
        return false;
    }
    public Task SendInputAsync(string text, CancellationToken token)
    {
        // Input is refused if it is over 8192 characters, contains NUL, or the process has stopped
        // or been disposed.
        if (text.Length > 8192 || text.Contains('\0') || !IsRunning || Volatile.Read(ref disposed) != 0)
            throw new InvalidOperationException("Instance input unavailable.");
        return process.StandardInput.WriteLineAsync(text.AsMemory(), token);
    }
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // The token registration is dropped before the kill, so cancelling later does not reach a
        // process that is being disposed.
        cancellation.Dispose();
        observed.Kill(BackgroundTerminationReason.TaskEnded);
        try
        {
            // The wait for exit is capped at 5 seconds. A timeout is ignored, and the process and
            // snapshot are disposed anyway.
            await process.WaitForExitAsync(default).WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (Exception exception) when (exception is TimeoutException or InvalidOperationException)
        {
        }
        process.Dispose();
        Workspace.Dispose();
    }
}
