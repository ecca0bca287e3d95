/*
 * Holds the inputs for one code review: an optional diff, the agent intent, optional check
 * summaries and path lists.
 */
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class CodeReviewRequest
{
    public string? Diff { get; init; }
    public AgentIntent Intent { get; init; } = new();
    public ValidationSummary? Validation { get; init; }
    public TestSummary? Tests { get; init; }
    /// <summary>
    /// Both lists default to a shared empty array, so they can be enumerated when callers omit
    /// them.
    /// </summary>
    public IReadOnlyList<string> Scope { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ChangedFiles { get; init; } = Array.Empty<string>();
}
