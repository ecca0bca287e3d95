using PelvoRia.App;

namespace PelvoRia.Worker;

/// <summary>
/// WorkerUrl set means attach to a running worker; otherwise the CLI starts (owns) one.
/// </summary>
public sealed record CliConnectionOptions(string? WorkerUrl, string? WorkerPath, bool Verbose, string CurrentDirectory);

public interface IWorkerSession : IAsyncDisposable
{
    WorkerClient Client { get; }
}

public interface IWorkerSessionFactory
{
    Task<IWorkerSession> ConnectAsync(CliConnectionOptions options, CancellationToken cancellationToken);
}

public sealed class WorkerSessionFactory(ICliSystem system, TextWriter error) : IWorkerSessionFactory
{
    private WorkerProcess? owned;

    public async Task<IWorkerSession> ConnectAsync(CliConnectionOptions options, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(options.WorkerUrl))
        {
            // The secret comes from GARNETO_WORKER_SECRET, or is empty if that is unset. No
            // process is owned, so disposing the session leaves the attached worker running.
            var connection = WorkerConnection.Attach(options.WorkerUrl, system.GetEnvironmentVariable("GARNETO_WORKER_SECRET") ?? string.Empty);
            return new Session(new WorkerClient(connection), null);
        }
        var process = await WorkerProcess.StartAsync(new WorkerProcessOptions
        {
            WorkerPath = options.WorkerPath,
            SourceCheckoutRoot = WorkerProcess.FindSourceCheckout(options.CurrentDirectory) ?? WorkerProcess.FindSourceCheckout(AppContext.BaseDirectory),
            DataDirectory = Path.Combine(Configuration.ModelSettingsStore.CliHome(), "worker"),
            CloudGatewayBaseUrl = system.GetEnvironmentVariable("GARNETO_API_URL") ?? system.GetEnvironmentVariable("CloudGateway__BaseUrl"),
            Verbose = options.Verbose,
            VerboseWriter = error
        }, cancellationToken);
        // This holds only the most recently started worker.
        owned = process;
        return new Session(new WorkerClient(process.Connection), process);
    }

    /// <summary>
    /// The second Ctrl+C: the owned worker is killed at once instead of asked to stop.
    /// </summary>
    public void ForceStopOwnedWorker() => owned?.Kill();

    private sealed class Session(WorkerClient client, WorkerProcess? process) : IWorkerSession
    {
        public WorkerClient Client { get; } = client;

        public async ValueTask DisposeAsync()
        {
            // The client is disposed first, then the owned worker is asked to stop.
            Client.Dispose();
            if (process is not null) await process.DisposeAsync();
        }
    }
}
