/*
 * Starts, watches and stops a local worker process for the length of one CLI command. StartAsync
 * picks a launch through Launch: an explicit path, the bundled executable, or a source checkout's
 * build or project. It passes a loopback port and a random secret through environment variables
 * and drains stdout and stderr into a short log tail. It then returns only once /healthz succeeds.
 * The resulting Connection carries the base URL and the secret. Kill, DisposeAsync and the
 * ProcessExit handler all end the process, and DisposeAsync first asks it to terminate.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace PelvoRia.Worker;

/// <summary>
/// A worker the CLI started for one command: on a free loopback port, with a fresh launch secret,
/// its own data directory and the cloud address. It is stopped when the command ends.
/// </summary>
public sealed class WorkerProcess : IAsyncDisposable
{
    /// <summary>
    /// These names locate the worker project in a source checkout and name its built executable and
    /// .dll.
    /// </summary>
    private const string ProjectFolder = "001_GarneToApi";
    private const string ProjectFile = "GarneToApi.csproj";
    private const string AssemblyName = "GarneTo.Api";
    /// <summary>
    /// Number of most recent output lines kept for the startup error reports.
    /// </summary>
    private const int LogTailLines = 20;

    private readonly Process process;
    /// <summary>
    /// Shared by the two capture tasks and LogTail, so every access locks on it.
    /// </summary>
    private readonly Queue<string> logTail = new();

    private WorkerProcess(Process process, WorkerConnection connection)
    {
        this.process = process;
        Connection = connection;
        // A CLI ended by a signal (terminal closed, kill) takes its worker with it.
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
    }

    /// <summary>
    /// Runs when the CLI process exits. DisposeAsync and a failed start unsubscribe it so it never
    /// acts on a disposed Process.
    /// </summary>
    private void OnProcessExit(object? sender, EventArgs e) => Kill();

    public WorkerConnection Connection { get; }

    public static int FindFreeLoopbackPort()
    {
        // Port 0 lets the operating system choose a free port. The listener is disposed on return,
        // releasing the port, and only its number is handed on.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// A worker shipped beside the CLI, in its "worker" folder.
    /// </summary>
    public static string BundledWorkerExecutable()
        => Path.Combine(AppContext.BaseDirectory, "worker", AssemblyName + (OperatingSystem.IsWindows() ? ".exe" : string.Empty));

    /// <summary>
    /// The nearest folder at or above start that holds the worker's project.
    /// </summary>
    public static string? FindSourceCheckout(string start)
    {
        // Walks parent folders up to the filesystem root. Starting in repo/tools/cli, it returns
        // repo when repo/001_GarneToApi/GarneToApi.csproj exists.
        for (var directory = new DirectoryInfo(start); directory is not null; directory = directory.Parent)
            if (File.Exists(Path.Combine(directory.FullName, ProjectFolder, ProjectFile)))
                return directory.FullName;
        return null;
    }

    public static async Task<WorkerProcess> StartAsync(WorkerProcessOptions options, CancellationToken cancellationToken)
    {
        var start = Launch(options);
        // The port comes from the options' allocator rather than being chosen here.
        var port = options.PortAllocator();
        // 32 random bytes become a 64-character lowercase hex secret, new for each start. It is
        // passed to the worker's environment and sent back on every health probe.
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var baseUrl = "http://127.0.0.1:" + port;
        // Shell execute must be off for the redirection and the environment variables below to
        // apply.
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        // All three streams are redirected, so the worker neither writes to nor reads from the
        // CLI's console.
        start.RedirectStandardInput = true;
        // Caller variables are applied first, so the secret, URL, data root and gateway set below
        // replace any caller value with the same name.
        foreach (var (name, value) in options.Environment) start.Environment[name] = value;
        start.Environment["WorkerLaunch__Secret"] = secret;
        // ASPNETCORE_URLS makes an ASP.NET Core host listen on exactly this loopback address.
        start.Environment["ASPNETCORE_URLS"] = baseUrl;
        if (!string.IsNullOrWhiteSpace(options.DataDirectory))
        {
            // The data directory is created before launch, so it exists when the worker starts.
            Directory.CreateDirectory(options.DataDirectory);
            start.Environment["GARNETO_DATA_ROOT"] = options.DataDirectory;
        }
        if (!string.IsNullOrWhiteSpace(options.CloudGatewayBaseUrl)) start.Environment["CloudGateway__BaseUrl"] = options.CloudGatewayBaseUrl;

        Process process;
        try
        {
            // A null from Process.Start becomes a WorkerStartException. A Win32Exception, such as
            // a missing executable or missing dotnet host, is wrapped with the file name.
            process = Process.Start(start) ?? throw new WorkerStartException("The worker did not start.");
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            throw new WorkerStartException($"Could not start the worker ({start.FileName}): {exception.Message}");
        }
        // The constructor hooks ProcessExit, so from here on, the CLI exiting kills the worker.
        var worker = new WorkerProcess(process, new WorkerConnection(baseUrl, secret, true));
        // Both streams are drained from the start, because a full redirected pipe can block the
        // worker's writes.
        worker.Capture(process.StandardOutput, options);
        worker.Capture(process.StandardError, options);
        try
        {
            // Startup failure covers an early exit, the timeout and caller cancellation. In each
            // case the worker is killed, unhooked and disposed before the exception is rethrown,
            // so no worker outlives a failed start.
            await worker.WaitForHealthAsync(options.StartupTimeout, cancellationToken);
        }
        catch
        {
            worker.Kill();
            AppDomain.CurrentDomain.ProcessExit -= worker.OnProcessExit;
            process.Dispose();
            throw;
        }
        return worker;
    }

    /// <summary>
    /// --worker-path may name the worker's executable, its .dll, or its project (file or folder);
    /// without it the bundled worker is used, then the source checkout's build, then its project.
    /// </summary>
    private static ProcessStartInfo Launch(WorkerProcessOptions options)
    {
        // An explicit worker path takes precedence over every automatic choice.
        if (!string.IsNullOrWhiteSpace(options.WorkerPath))
        {
            var path = Path.GetFullPath(options.WorkerPath);
            // A folder or a .csproj path is run through dotnet run. This test comes before the
            // existence check, so a missing .csproj is handed to dotnet rather than rejected here.
            if (Directory.Exists(path) || path.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)) return RunProject(path);
            if (!File.Exists(path)) throw new WorkerConfigurationException("The worker path does not exist: " + path);
            // A .dll is run by the dotnet host, and any other file is started directly with its
            // own folder as the working directory.
            return path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? RunAssembly(path) : new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path)! };
        }
        if (File.Exists(BundledWorkerExecutable())) return new ProcessStartInfo(BundledWorkerExecutable()) { WorkingDirectory = Path.GetDirectoryName(BundledWorkerExecutable())! };
        if (options.SourceCheckoutRoot is { } root)
        {
            var project = Path.Combine(root, ProjectFolder);
            // Picks the more recently written of the Debug and Release net10.0 builds. If neither
            // exists, the project is started with dotnet run, which builds it first.
            var built = new[] { "Debug", "Release" }
                .Select(configuration => Path.Combine(project, "bin", configuration, "net10.0", AssemblyName + ".dll"))
                .Where(File.Exists)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            return built is not null ? RunAssembly(built) : RunProject(project);
        }
        throw new WorkerConfigurationException("No GarneTo worker was found. Pass --worker-path, run from a source checkout, or attach with --worker-url.");
    }

    private static ProcessStartInfo RunAssembly(string dll)
    {
        // Runs "dotnet <dll>" from the dll's own folder.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.GetDirectoryName(dll)! };
        start.ArgumentList.Add(dll);
        return start;
    }

    private static ProcessStartInfo RunProject(string project)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Directory.Exists(project) ? project : Path.GetDirectoryName(project)! };
        // --no-launch-profile keeps dotnet run from applying launchSettings.json, whose URLs or
        // environment could override the ones StartAsync sets.
        foreach (var argument in new[] { "run", "--project", project, "--no-launch-profile" }) start.ArgumentList.Add(argument);
        return start;
    }

    private void Capture(StreamReader reader, WorkerProcessOptions options)
    {
        // Each stream gets its own background task, which is never awaited and runs until the
        // stream ends.
        _ = Task.Run(async () =>
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                lock (logTail)
                {
                    logTail.Enqueue(line);
                    // Keeps only the last 20 lines, so the 21st line pushes out the oldest.
                    if (logTail.Count > LogTailLines) logTail.Dequeue();
                }
                // The two capture tasks lock the shared writer so their lines do not interleave
                // mid-line.
                if (options.Verbose && options.VerboseWriter is { } writer)
                    lock (writer) writer.WriteLine("[worker] " + line);
            }
        });
    }

    private IReadOnlyList<string> LogTail()
    {
        // Returns a copy so the caller can read it while capture continues.
        lock (logTail) return logTail.ToArray();
    }

    /// <summary>
    /// Polls /healthz with the launch secret until it answers 200, the process exits, or the start
    /// timeout passes.
    /// </summary>
    private async Task WaitForHealthAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Each probe gives up after 5 seconds; the overall limit is the separate start timeout.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var deadline = Stopwatch.StartNew();
        while (true)
        {
            if (process.HasExited)
            {
                // The short pause gives the capture tasks time to read the last output lines
                // before the log tail is copied into the error.
                await Task.Delay(200, CancellationToken.None);
                throw new WorkerStartException($"The worker exited with code {process.ExitCode} before it was ready.", process.ExitCode, LogTail());
            }
            // Connection failures and per-request timeouts are retried. A cancellation from the
            // caller's token propagates instead.
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, Connection.BaseUrl + "/healthz");
                request.Headers.TryAddWithoutValidation("X-GarneTo-Worker-Secret", Connection.Secret);
                using var response = await http.SendAsync(request, cancellationToken);
                // Any success status ends the wait. Other statuses fall through to the deadline
                // check and a retry.
                if (response.IsSuccessStatusCode) return;
            }
            catch (Exception exception) when (exception is HttpRequestException || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
            }
            // The deadline is checked only after a failed probe. With a 30-second timeout, a probe
            // started at 29.9 seconds that succeeds is still accepted.
            if (deadline.Elapsed > timeout)
                throw new WorkerStartException($"The worker did not become ready within {timeout.TotalSeconds:0} seconds.", null, LogTail(), timedOut: true);
            // Waits 250 ms between probes. Cancellation here throws to StartAsync, which then
            // kills the worker.
            await Task.Delay(250, cancellationToken);
        }
    }

    public void Kill()
    {
        // An InvalidOperationException, for example when the process ends between the check and
        // the kill, is ignored, so Kill can be called any number of times.
        try
        {
            // Killing the whole tree also ends child processes, such as the server that dotnet run
            // starts.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Asks the worker to shut down (SIGTERM where there is one) and kills it if it is still
    /// running after five seconds.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            // Signal 15 is SIGTERM, and its return value is ignored. On Windows no signal is sent,
            // so the wait below simply lasts until exit or five seconds.
            if (!process.HasExited && !OperatingSystem.IsWindows()) _ = SendTerminate(process.Id, 15);
            using var grace = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // A five-second timeout or an already-released process is swallowed here, and Kill
            // below ends whatever is still running.
            await process.WaitForExitAsync(grace.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (InvalidOperationException)
        {
        }
        Kill();
        // Unhooking before disposing keeps the exit handler from acting on a disposed Process.
        AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
        process.Dispose();
    }

    /// <summary>
    /// Binds to the C library's kill function; it is called only off Windows.
    /// </summary>
    [DllImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static extern int SendTerminate(int pid, int signal);
}
