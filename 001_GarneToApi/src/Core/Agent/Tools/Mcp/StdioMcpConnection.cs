/*
 * Talks to a single MCP server process over stdio, as a JSON-RPC client. StartAsync launches the
 * process through the SDK transport and starts a background loop that reads responses. Each
 * request gets a new numeric id and a completion source in a shared map, and the reader completes
 * that source when a response or error with the same id comes back. When the stream ends or the
 * connection is disposed, every request still waiting fails. StartAsync must run before any send.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace GarneTo.Api.Core.Agent.Tools.Mcp;

/// <summary>
/// An <see cref="IMcpConnection"/> to a server process spoken to over stdin/stdout, on the MCP
/// SDK's stdio transport. Responses are matched to requests by id.
/// </summary>
public sealed class StdioMcpConnection : IMcpConnection
{
    private readonly IClientTransport _clientTransport;
    /// <summary>
    /// Maps request ids to their waiting callers. Senders add entries and remove them, and the
    /// reader completes them.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly CancellationTokenSource _stop = new();
    private ITransport? _transport;
    private Task? _reader;
    private long _nextId;

    public StdioMcpConnection(McpServerOptions server, ILoggerFactory? loggerFactory = null)
    {
        _clientTransport = new StdioClientTransport(
            new StdioClientTransportOptions
            {
                Name = server.Name,
                Command = server.Command,
                Arguments = server.Args,
                WorkingDirectory = server.WorkingDirectory,
                EnvironmentVariables = server.Env.ToDictionary(pair => pair.Key, pair => (string?)pair.Value)
            },
            loggerFactory);
    }

    /// <summary>
    /// False before StartAsync and once the read loop has ended.
    /// </summary>
    public bool IsAlive => _reader is { IsCompleted: false };

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Connecting launches the server process. The reader starts only after the transport
        // exists, because ReadAsync uses it.
        _transport = await _clientTransport.ConnectAsync(cancellationToken).ConfigureAwait(false);
        _reader = Task.Run(ReadAsync);
    }

    public async Task<JsonElement> SendRequestAsync(string method, object? parameters, CancellationToken cancellationToken = default)
    {
        var transport = _transport ?? throw new InvalidOperationException("The MCP connection is not started.");
        // Interlocked increment gives ids 1, 2, 3… that stay unique across concurrent senders.
        var id = Interlocked.Increment(ref _nextId);
        // Asynchronous continuations stop the reader loop from running the caller's code inline
        // when it completes a reply.
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before sending, so a reply that arrives quickly still finds its
        // waiter.
        _pending[id] = reply;
        try
        {
            await transport.SendMessageAsync(
                new JsonRpcRequest { Id = new RequestId(id), Method = method, Params = ToNode(parameters) },
                cancellationToken).ConfigureAwait(false);
            return await reply.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The entry is removed whether the call ended with a reply, an error or a
            // cancellation.
            _pending.TryRemove(id, out _);
        }
    }

    public Task SendNotificationAsync(string method, object? parameters = null, CancellationToken cancellationToken = default)
    {
        var transport = _transport ?? throw new InvalidOperationException("The MCP connection is not started.");
        return transport.SendMessageAsync(new JsonRpcNotification { Method = method, Params = ToNode(parameters) }, cancellationToken);
    }

    private async Task ReadAsync()
    {
        try
        {
            await foreach (var message in _transport!.MessageReader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
            {
                // Only responses and errors whose numeric id is still pending are handled.
                // Notifications, server requests and unknown ids are ignored.
                if (message is JsonRpcResponse response && TryId(response.Id, out var id) && _pending.TryGetValue(id, out var waiting))
                {
                    // A null result is delivered as a default JsonElement, whose ValueKind is
                    // Undefined.
                    waiting.TrySetResult(response.Result is null ? default : JsonSerializer.SerializeToElement(response.Result));
                }
                else if (message is JsonRpcError error && TryId(error.Id, out var failedId) && _pending.TryGetValue(failedId, out var failed))
                {
                    failed.TrySetException(new InvalidOperationException(error.Error.Message));
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // When the stream ends or reading stops, every request still waiting fails with
            // IOException instead of hanging.
            foreach (var waiting in _pending.Values)
            {
                waiting.TrySetException(new IOException("The MCP server closed the connection."));
            }
        }
    }

    /// <summary>
    /// The id is compared by its text form, so a non-numeric id never matches a pending request.
    /// </summary>
    private static bool TryId(RequestId requestId, out long id) => long.TryParse(requestId.ToString(), out id);

    private static JsonNode? ToNode(object? parameters)
        => parameters is null ? null : JsonSerializer.SerializeToNode(parameters);

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the read loop, and then the transport and the server process are
        // disposed.
        _stop.Cancel();
        if (_transport is not null)
        {
            await _transport.DisposeAsync().ConfigureAwait(false);
        }

        _stop.Dispose();
    }
}
