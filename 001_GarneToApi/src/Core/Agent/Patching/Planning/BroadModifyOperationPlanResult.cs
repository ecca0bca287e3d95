/*
 * Reports a broad-modify planning outcome: success, or a clarification request with its message,
 * plus the planned operations and selected plan lines.
 */
namespace GarneTo.Api.Core.Agent.Patching.Planning;

public sealed class BroadModifyOperationPlanResult
{
    public bool Success { get; init; }
    public bool RequiresClarification { get; init; }
    public string? ClarificationMessage { get; init; }
    public IReadOnlyList<ChangePlanOperation> Operations { get; init; } = [];
    public IReadOnlyList<string> SelectedPlan { get; init; } = [];
}
