/*
 * Manages MCP servers set up in configuration and passes tool calls through to them. Servers that
 * are disabled or have no name or command are dropped when the manager is built. Each remaining
 * server gets one McpClient, which is created and initialized on first use behind a lock and then
 * cached by name. Listing collects tools from every server that answers, and calls to a single
 * server report errors inside the result. Disposing shuts down every cached client.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace GarneTo.Api.Core.Agent.Tools.Mcp;

/// <summary>
/// The MCP servers configured under "Mcp". Each server is started and initialized on first use
/// and kept for later calls; a server that fails to start is reported, not retried within a call.
/// </summary>
public sealed class McpClientManager : IAsyncDisposable
{
    private readonly IReadOnlyList<McpServerOptions> _servers;
    private readonly ILoggerFactory? _loggerFactory;
    private readonly ILogger? _logger;
    /// <summary>
    /// Keyed by name without regard to case, to match the lookup in CallToolAsync.
    /// </summary>
    private readonly Dictionary<string, McpClient> _clients = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets only one caller at a time check and fill the cache, so concurrent first calls cannot
    /// start the same server twice.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public McpClientManager(IOptions<McpOptions> options, ILoggerFactory? loggerFactory = null)
    {
        // A server entry without a name or command is invisible from here on, and a call naming it
        // reports "not configured".
        _servers = options.Value.Servers
            .Where(server => server.Enabled && !string.IsNullOrWhiteSpace(server.Name) && !string.IsNullOrWhiteSpace(server.Command))
            .ToArray();
        _loggerFactory = loggerFactory;
        _logger = loggerFactory?.CreateLogger<McpClientManager>();
    }

    public bool HasServers => _servers.Count > 0;

    /// <summary>Every tool of every server that could be reached.</summary>
    public async Task<IReadOnlyList<McpToolDescriptor>> ListToolsAsync(CancellationToken cancellationToken = default)
    {
        var tools = new List<McpToolDescriptor>();
        foreach (var server in _servers)
        {
            try
            {
                var client = await GetClientAsync(server, cancellationToken).ConfigureAwait(false);
                // A server that fails to start or to list tools is logged and skipped, so the
                // others are still listed. Cancellation is not caught and propagates.
                tools.AddRange(await client.ListToolsAsync(cancellationToken).ConfigureAwait(false));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger?.LogWarning(exception, "MCP server {Server} could not list its tools.", server.Name);
            }
        }

        return tools;
    }

    public async Task<McpToolResult> CallToolAsync(string server, string tool, JsonElement arguments, CancellationToken cancellationToken = default)
    {
        // If two entries share a name, the first one is used.
        var options = _servers.FirstOrDefault(candidate => string.Equals(candidate.Name, server, StringComparison.OrdinalIgnoreCase));
        if (options is null)
        {
            return new McpToolResult { Server = server, Tool = tool, Error = $"No MCP server named '{server}' is configured." };
        }

        try
        {
            var client = await GetClientAsync(options, cancellationToken).ConfigureAwait(false);
            return await client.CallToolAsync(tool, arguments, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Failures to start or call come back as a result with Error set, not as an exception.
            return new McpToolResult { Server = server, Tool = tool, Error = exception.Message };
        }
    }

    private async Task<McpClient> GetClientAsync(McpServerOptions server, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_clients.TryGetValue(server.Name, out var existing))
            {
                return existing;
            }

            var client = new McpClient(server.Name, new StdioMcpConnection(server, _loggerFactory));
            try
            {
                await client.InitializeAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // A client whose initialization fails is disposed and not cached, so the next call
                // starts the server afresh.
                await client.DisposeAsync().ConfigureAwait(false);
                throw;
            }

            _clients[server.Name] = client;
            return client;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var client in _clients.Values)
        {
            // Clients are disposed one after another, and the cache is then emptied.
            await client.DisposeAsync().ConfigureAwait(false);
        }

        _clients.Clear();
    }
}
