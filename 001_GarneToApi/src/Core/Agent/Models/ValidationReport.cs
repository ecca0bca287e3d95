/*
 * Validation verdict listing issues, whether to retry, an optional failure type and the issue
 * kinds found.
 */
namespace GarneTo.Api.Core.Agent.Models;

using GarneTo.Api.Core.Agent.Recovery;

public sealed class ValidationReport
{
    public bool IsValid { get; init; }

    public IReadOnlyList<string> Issues { get; init; } = Array.Empty<string>();

    public bool ShouldRetry { get; init; }

    public AgentFailureType? FailureType { get; init; }

    public ValidationIssueKind IssueKinds { get; init; }
}
