/*
 * Holds init-only launch settings: optional paths and a gateway URL, a 60-second startup timeout,
 * a port allocator defaulting to WorkerProcess.FindFreeLoopbackPort, an environment map with
 * case-insensitive keys, and verbose-output settings.
 */
namespace PelvoRia.Worker;

public sealed class WorkerProcessOptions
{
    public string? WorkerPath { get; init; }
    public string? SourceCheckoutRoot { get; init; }
    public string? DataDirectory { get; init; }
    public string? CloudGatewayBaseUrl { get; init; }
    public TimeSpan StartupTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public Func<int> PortAllocator { get; init; } = WorkerProcess.FindFreeLoopbackPort;
    public IReadOnlyDictionary<string, string> Environment { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public bool Verbose { get; init; }
    public TextWriter? VerboseWriter { get; init; }
}
