/*
 * Indexes the registered tools by name once and runs one per request, timing and logging each call
 * that reaches the tool.
 */
using System.Diagnostics;

namespace GarneTo.Api.Core.Agent.Tools;

/// <summary>
/// Runs a registered agent tool by name. An unknown name, or a tool whose risk is Blocked or
/// Critical, is refused as a failed result rather than run.
/// </summary>
public sealed class ToolExecutionService
{
    private readonly IReadOnlyDictionary<string, IAgentTool> _tools;
    private readonly ILogger<ToolExecutionService>? _logger;

    public ToolExecutionService(IEnumerable<IAgentTool> tools, ILogger<ToolExecutionService>? logger = null)
    {
        // Duplicate names, ignoring case, keep the first tool registered, so a later one with the
        // same name is never reachable.
        _tools = tools
            .GroupBy(tool => tool.ToolName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        _logger = logger;
    }

    public IReadOnlyCollection<string> ToolNames => _tools.Keys.ToArray();

    public async Task<AgentToolResult> ExecuteAsync(AgentToolRequest request, CancellationToken cancellationToken = default)
    {
        // A null tool name becomes the empty string, so the lookup fails as unknown instead of
        // throwing.
        if (!_tools.TryGetValue(request.ToolName ?? string.Empty, out var tool))
        {
            return Refused(request, $"No tool named '{request.ToolName}' is registered.");
        }

        // Compares enum values: Blocked and every level whose value is at or above it are refused.
        if (tool.RiskLevel >= ToolRiskLevel.Blocked)
        {
            return Refused(request, $"Tool '{tool.ToolName}' is {tool.RiskLevel} and cannot run.");
        }

        var stopwatch = Stopwatch.StartNew();
        // An exception from the tool propagates without a log line; only completed calls are
        // logged.
        var result = await tool.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
        _logger?.LogInformation(
            "Tool {Tool} finished. succeeded={Succeeded} durationMs={Duration}",
            tool.ToolName,
            result.Succeeded,
            stopwatch.ElapsedMilliseconds);
        return result;
    }

    private static AgentToolResult Refused(AgentToolRequest request, string reason) => new()
    {
        RequestId = request.RequestId,
        ToolName = request.ToolName,
        Succeeded = false,
        Observation = reason,
        ErrorMessage = reason
    };
}
