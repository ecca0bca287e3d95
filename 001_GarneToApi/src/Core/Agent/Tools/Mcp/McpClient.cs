/*
 * Wraps an injected MCP connection with the client side of the handshake, tool discovery and tool
 * invocation, and turns the JSON results into descriptor and result objects tagged with the server
 * name. InitializeAsync starts the connection, sends the initialize request and then the
 * initialized notification. ListToolsAsync and CallToolAsync each send one request over that same
 * connection. Properties are read through a helper that falls back to empty strings, so malformed
 * or partial JSON is tolerated. Disposing the client disposes the connection it was given.
 */
using System.Text;
using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Tools.Mcp;

/// <summary>
/// Speaks the MCP (2024-11-05) request/response protocol over an <see cref="IMcpConnection"/>:
/// initialize, tools/list, tools/call. The transport is injected.
/// </summary>
public sealed class McpClient : IAsyncDisposable
{
    private const string ProtocolVersion = "2024-11-05";
    private readonly IMcpConnection _connection;

    public McpClient(string serverName, IMcpConnection connection)
    {
        ServerName = serverName;
        _connection = connection;
    }

    public string ServerName { get; }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The connection is started before any message is sent; the initialize response is only
        // awaited, never inspected.
        await _connection.StartAsync(cancellationToken).ConfigureAwait(false);
        await _connection.SendRequestAsync("initialize", new
        {
            protocolVersion = ProtocolVersion,
            capabilities = new { },
            clientInfo = new { name = "GarneTo", version = "1.0" }
        }, cancellationToken).ConfigureAwait(false);
        // The initialized notification goes out only after the initialize request has completed,
        // which is the order the MCP handshake requires.
        await _connection.SendNotificationAsync("notifications/initialized", cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<McpToolDescriptor>> ListToolsAsync(CancellationToken cancellationToken = default)
    {
        var result = await _connection.SendRequestAsync("tools/list", new { }, cancellationToken)
            .ConfigureAwait(false);

        var tools = new List<McpToolDescriptor>();
        // A result that is not an object, or that lacks a tools array, yields an empty list rather
        // than an error.
        if (result.ValueKind == JsonValueKind.Object
            && result.TryGetProperty("tools", out var array)
            && array.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in array.EnumerateArray())
            {
                var name = Str(item, "name");
                // Entries without a usable string name are skipped, since no call could address
                // them.
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // The schema is cloned so it stays valid apart from the response's JSON document;
                // when absent it stays a default element whose ValueKind is Undefined.
                tools.Add(new McpToolDescriptor
                {
                    Server = ServerName,
                    Name = name,
                    Description = Str(item, "description"),
                    InputSchema = item.TryGetProperty("inputSchema", out var schema) ? schema.Clone() : default
                });
            }
        }

        return tools;
    }

    public async Task<McpToolResult> CallToolAsync(
        string toolName,
        JsonElement arguments,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // An Undefined arguments element, such as a default JsonElement, is sent as an empty
            // object, so the request always carries an arguments object.
            var result = await _connection.SendRequestAsync(
                    "tools/call",
                    new
                    {
                        name = toolName,
                        arguments = arguments.ValueKind == JsonValueKind.Undefined ? new { } : (object)arguments
                    },
                    cancellationToken)
                .ConfigureAwait(false);

            // Only a literal JSON true in isError marks the call as failed; a missing flag or any
            // other value counts as success.
            var isError = result.ValueKind == JsonValueKind.Object
                          && result.TryGetProperty("isError", out var flag)
                          && flag.ValueKind == JsonValueKind.True;

            var content = FlattenContent(result);
            // On a tool-reported error the flattened content doubles as the error text, so Content
            // and Error hold the same string.
            return new McpToolResult
            {
                Server = ServerName,
                Tool = toolName,
                Succeeded = !isError,
                Content = content,
                Error = isError ? content : null
            };
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, becomes a failed result carrying only its
            // message, so callers get a result rather than a throw.
            return new McpToolResult
            {
                Server = ServerName,
                Tool = toolName,
                Succeeded = false,
                Error = ex.Message
            };
        }
    }

    /// <summary>Collapses an MCP <c>content</c> array into plain text.</summary>
    internal static string FlattenContent(JsonElement result)
    {
        if (result.ValueKind != JsonValueKind.Object
            || !result.TryGetProperty("content", out var content)
            || content.ValueKind != JsonValueKind.Array)
        {
            // Without a content array the whole result is returned as raw JSON text, or as an
            // empty string when the element is Undefined.
            return result.ValueKind == JsonValueKind.Undefined ? string.Empty : result.GetRawText();
        }

        var builder = new StringBuilder();
        foreach (var block in content.EnumerateArray())
        {
            var type = Str(block, "type");
            if (type == "text")
            {
                builder.AppendLine(Str(block, "text"));
            }
            else if (type == "resource" && block.TryGetProperty("resource", out var resource))
            {
                builder.AppendLine(Str(resource, "text"));
            }
            else
            {
                // Blocks other than text or resource become a bracketed placeholder: a text block
                // "a" followed by an image block flattens to "a", a newline, then "[image]".
                builder.AppendLine($"[{(string.IsNullOrEmpty(type) ? "content" : type)}]");
            }
        }

        // Trimming drops the trailing newline that AppendLine leaves after the last block.
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Returns an empty string, never null, when the element is not an object, the property is
    /// missing or its value is not a JSON string.
    /// </summary>
    private static string Str(JsonElement element, string property)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(property, out var value)
           && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;

    public ValueTask DisposeAsync() => _connection.DisposeAsync();
}
