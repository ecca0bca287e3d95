using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Tools;

/// <summary>
/// One call of an <see cref="IAgentTool"/>: which tool, where it runs (WorkingDirectory inside
/// WorkspaceRoot), its JSON input, and whether the user already approved it.
/// </summary>
public sealed class AgentToolRequest
{
    public string RequestId { get; init; } = Guid.NewGuid().ToString("N");

    public string TaskId { get; init; } = string.Empty;

    public string ToolName { get; init; } = string.Empty;

    public ToolRiskLevel RiskLevel { get; init; } = ToolRiskLevel.Critical;

    public string WorkingDirectory { get; init; } = string.Empty;

    public string? WorkspaceRoot { get; init; }

    public JsonElement Input { get; init; }

    public bool ApprovalGranted { get; init; }
}

/// <summary>
/// What a tool call produced: Observation is the user-safe line, Output the tool's JSON payload.
/// </summary>
public sealed class AgentToolResult
{
    public string RequestId { get; init; } = string.Empty;

    public string ToolName { get; init; } = string.Empty;

    public bool Succeeded { get; init; }

    public string Observation { get; init; } = string.Empty;

    public JsonElement Output { get; init; }

    public string? ErrorMessage { get; init; }

    public int? ExitCode { get; init; }

    public TimeSpan? Duration { get; init; }
}
