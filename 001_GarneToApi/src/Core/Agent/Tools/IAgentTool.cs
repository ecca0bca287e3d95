namespace GarneTo.Api.Core.Agent.Tools;

/// <summary>
/// Every tool declares a name and a risk level so approval can be decided before it runs.
/// </summary>
public interface IAgentTool
{
    string ToolName { get; }

    /// <summary>
    /// Critical is the fail-closed answer for a tool whose surface is unknown.
    /// </summary>
    ToolRiskLevel RiskLevel { get; }

    Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Classifies agent tool invocations by side-effect severity for approval and audit UX.</summary>
public enum ToolRiskLevel
{
    /// <summary>Read-only inspection or bounded info queries.</summary>
    Low,

    /// <summary>Reversible workspace mutations that still need preview and approval.</summary>
    Medium,

    /// <summary>Shell, network, or untrusted external content paths.</summary>
    High,

    /// <summary>Explicitly banned operations and known destructive patterns.</summary>
    Blocked,

    /// <summary>Unknown or uncategorized tool surface; fail-closed by default.</summary>
    Critical
}
