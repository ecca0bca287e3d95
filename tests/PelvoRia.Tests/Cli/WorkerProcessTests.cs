/*
 * Starts WorkerProcess with a shell script as the worker binary; a FakeHost on the allocated port
 * answers its health check. The first test reads the script's process id and environment from a
 * file, checks the connection details, and confirms that disposing ends the process. The second
 * test checks the exit code and log tail of a script that quits early. Both return at once on
 * Windows.
 */
using System.Diagnostics;
using PelvoRia.Worker;
using Xunit;

namespace PelvoRia.Tests.Cli;

/// <summary>
/// The owned worker, started the way the CLI starts it; a shell script stands in for the worker
/// binary and the test's listener answers its health check.
/// </summary>
public sealed class WorkerProcessTests
{
    /// <summary>
    /// Writes a "#!/bin/sh" script into a new temp folder; off Windows it is given owner read,
    /// write and execute so it can be run.
    /// </summary>
    private static string Script(string body)
    {
        var path = Path.Combine(Cli.TempFolder(), "worker.sh");
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [Fact]
    public async Task The_owned_worker_starts_with_a_fresh_secret_on_loopback_and_stops_with_the_command()
    {
        if (OperatingSystem.IsWindows()) return;
        using var health = new FakeHost((_, _, _) => (200, """{"status":"healthy"}"""));
        var seen = Path.Combine(Cli.TempFolder(), "seen.txt");
        var data = Path.Combine(Cli.TempFolder(), "data");
        var options = new WorkerProcessOptions
        {
            WorkerPath = Script($"echo \"$$ $ASPNETCORE_URLS $GARNETO_DATA_ROOT $CloudGateway__BaseUrl\" > {seen}\nexec sleep 60"),
            DataDirectory = data,
            CloudGatewayBaseUrl = "http://127.0.0.1:5299",
            PortAllocator = () => new Uri(health.Url).Port
        };

        var worker = await WorkerProcess.StartAsync(options, CancellationToken.None);
        Assert.Equal(health.Url, worker.Connection.BaseUrl);
        Assert.True(worker.Connection.OwnsProcess);
        Assert.True(worker.Connection.Secret.Length >= 32);
        Assert.Contains(health.Requests, request => request.Path == "/healthz" && request.Secret == worker.Connection.Secret);
        var started = File.ReadAllText(seen).Split(' ', StringSplitOptions.TrimEntries);
        // started[0] is the process id; the other fields must be the URL, the data folder and the
        // gateway URL, in the order the script echoed them.
        Assert.Equal([health.Url, data, "http://127.0.0.1:5299"], started[1..]);

        await worker.DisposeAsync();
        // GetProcessById throws ArgumentException when no process has that id, which proves
        // DisposeAsync ended it.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(int.Parse(started[0])));
    }

    [Fact]
    public async Task A_worker_that_exits_before_it_is_ready_is_reported_with_its_exit_code_and_log()
    {
        if (OperatingSystem.IsWindows()) return;
        // The script prints a line and exits with code 3 before any health check succeeds.
        var options = new WorkerProcessOptions { WorkerPath = Script("echo listening failed\nexit 3") };
        var failure = await Assert.ThrowsAsync<WorkerStartException>(() => WorkerProcess.StartAsync(options, CancellationToken.None));
        Assert.Equal(3, failure.ExitCode);
        Assert.Contains("listening failed", failure.LogTail);
    }
}
