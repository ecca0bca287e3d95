/*
 * Two init-only models for the agent loop: one attempt's outcome for a task type, with the
 * provider response, raw JSON payload, parsed result and any parse, rejection or failure details,
 * and a policy context that limits what a run may do.
 */
using System.Text.Json;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Models;

public sealed class ExecutionEnvelope
{
    public TaskType TaskType { get; init; }
    public int Attempt { get; init; }
    public LlmProviderResponse ProviderResponse { get; init; } = LlmProviderResponse.Empty;
    public JsonElement RawPayload { get; init; }
    public IAgentExecutionResult? Result { get; init; }
    public bool ParsedSuccessfully { get; init; }
    public string? ParseError { get; init; }
    public bool IsRejected { get; init; }
    public string? FailureType { get; init; }
    public string? FailureMessage { get; init; }
    public string? UserVisibleMessage { get; init; }
    public string? LockedTargetPath { get; init; }
    public string? LockedTargetSnippet { get; init; }
}

public sealed class ExecutionModePolicyContext
{
    public ExecutionPolicySummary Summary { get; init; } = new();
    /// <summary>
    /// Membership checks ignore case by default, so "Src/A.cs" and "src/a.cs" count as the same
    /// scoped file.
    /// </summary>
    public IReadOnlySet<string> ScopedFiles { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public bool CanGeneratePreview { get; init; } = true;
    public bool CanApplyChanges { get; init; } = true;
    public bool RestrictToScopedFiles { get; init; }
}
