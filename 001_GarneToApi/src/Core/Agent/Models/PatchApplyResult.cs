/*
 * Outcome of applying a patch: a success flag, the changed files and failure details; ChangedFiles
 * defaults to an empty array.
 */
namespace GarneTo.Api.Core.Agent.Models;

using GarneTo.Api.Core.Agent.Recovery;

public sealed class PatchApplyResult
{
    public bool Applied { get; init; }

    public string? PatchId { get; init; }

    public IReadOnlyList<string> ChangedFiles { get; init; } = Array.Empty<string>();

    public AgentFailureType? FailureType { get; init; }

    public string? FailureMessage { get; init; }

    public bool WasRejectedBeforeApply { get; init; }
}
