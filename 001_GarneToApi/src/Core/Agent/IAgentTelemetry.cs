using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Prompts;
using GarneTo.Api.Core.Agent.Session;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Every async member takes sessionId first. Nullable parameters such as workspaceRoot,
/// parentTaskId and allowedToolGroups may arrive as null.
/// </summary>
public interface IAgentTelemetry
{
    /// <summary>
    /// Track is the only synchronous member. The Task-returning ones take a token that defaults to
    /// CancellationToken.None, which cannot be cancelled.
    /// </summary>
    void Track(AgentTelemetryEvent telemetryEvent);

    /// <summary>
    /// Prompt composition event.
    /// </summary>
    Task TrackPromptCompositionAsync(
        string sessionId,
        PromptCompositionResult result,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Mode execution event.
    /// </summary>
    Task TrackModeExecutionAsync(
        string sessionId,
        string mode,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Policy decision event.
    /// </summary>
    Task TrackPolicyDecisionAsync(
        string sessionId,
        PolicyEvaluationResult decision,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Extended mode telemetry that captures allowedToolGroups and executionProfileHint.
    /// </summary>
    Task TrackModeExecutionWithDiagnosticsAsync(
        string sessionId,
        string mode,
        IReadOnlyList<string>? allowedToolGroups = null,
        string? executionProfileHint = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Continuation mode event (on new task entry).
    /// </summary>
    Task TrackContinuationModeAsync(
        string sessionId,
        ContinuationMode continuationMode,
        string? parentTaskId = null,
        string? workItemId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Extended prompt telemetry with diagnostics for each source layer.
    /// </summary>
    Task TrackPromptSourceDiagnosticsAsync(
        string sessionId,
        IReadOnlyList<PromptSourceDiagnostics> sources,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Track individual rule source loading (global vs mode-specific).
    /// </summary>
    Task TrackRuleSourceLoadingAsync(
        string sessionId,
        string? workspaceRoot,
        int globalRuleCount,
        int modeRuleCount,
        CancellationToken cancellationToken = default);
}
