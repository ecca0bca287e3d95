namespace GarneTo.Api.Core.Agent.Tools.Mcp;

/// <summary>The "Mcp" settings section: the MCP servers the agent may call, each started over stdio.</summary>
public sealed class McpOptions
{
    public List<McpServerOptions> Servers { get; set; } = new();
}

public sealed class McpServerOptions
{
    public string Name { get; set; } = string.Empty;

    public string Command { get; set; } = string.Empty;

    public List<string> Args { get; set; } = new();

    public Dictionary<string, string> Env { get; set; } = new();

    public string? WorkingDirectory { get; set; }

    public bool Enabled { get; set; } = true;
}
