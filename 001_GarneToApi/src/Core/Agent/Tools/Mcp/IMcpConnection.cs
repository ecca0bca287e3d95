/*
 * Defines an MCP connection that is started, reports whether it is alive, and is disposed
 * asynchronously. It sends requests whose replies come back as JSON elements, and notifications
 * that return no result.
 */
using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Tools.Mcp;

/// <summary>Transport-agnostic MCP wire connection (stdio, HTTP SSE, etc.).</summary>
public interface IMcpConnection : IAsyncDisposable
{
    bool IsAlive { get; }
    Task StartAsync(CancellationToken cancellationToken = default);
    Task<JsonElement> SendRequestAsync(string method, object? parameters, CancellationToken cancellationToken = default);
    Task SendNotificationAsync(string method, object? parameters = null, CancellationToken cancellationToken = default);
}
