/*
 * Runs the command-line app and returns its exit code. Before the run it sets up console encoding
 * and terminal output, builds the worker session factory, and builds a cloud authenticator for a
 * gateway URL taken from the environment. One cancellation source is shared by the Ctrl+C handler
 * and RunAsync. The first Ctrl+C cancels that token so the app can wind down, and any later press
 * force-stops the owned worker. The handler is removed in the finally block, so it does not
 * outlive the run.
 */
using System.Threading;
using PelvoRia.App;
using PelvoRia.Cloud;
using PelvoRia.Rendering;
using PelvoRia.Worker;

namespace PelvoRia;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        bool interactive = !Console.IsInputRedirected;
        ConsoleEncoding.Configure(interactive);
        // The && short-circuits, so EnableVirtualTerminal is not called when output is redirected,
        // and UTF-8 rendering stays off for piped output.
        bool utf8 = !Console.IsOutputRedirected && TerminalCapabilities.EnableVirtualTerminal();
        using var cancellation = new CancellationTokenSource();
        CliSystem system = new();
        WorkerSessionFactory sessions = new(system, Console.Error);
        // GARNETO_API_URL wins over CloudGateway__BaseUrl; with neither set, the built-in gateway
        // address is used.
        string cloudUrl = system.GetEnvironmentVariable("GARNETO_API_URL")
            ?? system.GetEnvironmentVariable("CloudGateway__BaseUrl")
            ?? "https://api.devgateway.example";
        using CloudAuthClient cloudClient = new(cloudUrl, null);
        CliCloudAuthenticator authenticator = new(
            cloudClient,
            CliCredentialStore.CreateDefault(),
            new ProcessDeviceBrowser(),
            new SystemAsyncDelay());
        int presses = 0;
        ConsoleCancelEventHandler handler = (_, eventArgs) =>
        {
            // Setting Cancel keeps the process from being killed, so the token can unwind the app
            // instead.
            eventArgs.Cancel = true;
            // The handler can run on a thread other than the one running the app, so the press
            // count is updated atomically. For example, the first press takes the count to 1 and
            // cancels, and a second press takes it to 2 and force-stops the worker.
            if (Interlocked.Increment(ref presses) == 1)
            {
                cancellation.Cancel();
                return;
            }
            sessions.ForceStopOwnedWorker();
        };
        Console.CancelKeyPress += handler;
        try
        {
            CliApplication app = new(
                sessions,
                system,
                Console.In,
                Console.Out,
                Console.Error,
                interactive,
                utf8,
                TimeSpan.FromMilliseconds(250),
                cloud: authenticator);
            return await app.RunAsync(args, cancellation.Token);
        }
        finally { Console.CancelKeyPress -= handler; }
    }
}
