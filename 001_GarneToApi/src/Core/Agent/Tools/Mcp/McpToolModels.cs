/*
 * Data shapes for MCP tools: what a server offers and what a single call returned.
 */
using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Tools.Mcp;

/// <summary>One tool a configured MCP server offers; QualifiedName is "server/tool".</summary>
public sealed class McpToolDescriptor
{
    public string Server { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string? Description { get; init; }

    public JsonElement InputSchema { get; init; }

    public string QualifiedName => Server + "/" + Name;
}

/// <summary>
/// Succeeded defaults to false. The manager's failure results set only Server, Tool and Error, and
/// leave Content empty.
/// </summary>
public sealed class McpToolResult
{
    public string Server { get; init; } = string.Empty;

    public string Tool { get; init; } = string.Empty;

    public bool Succeeded { get; init; }

    public string Content { get; init; } = string.Empty;

    public string? Error { get; init; }
}
