/*
 * Supplies inert implementations of four agent service interfaces, each reachable only through its
 * static Instance because the constructors are private. Every method returns at once. Task methods
 * return an already-completed task, evaluations return fresh default-constructed objects, and the
 * pass-through methods hand back their input, so callers can use these without null checks or
 * waiting.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Prompts;
using GarneTo.Api.Core.Agent.Session;

namespace GarneTo.Api.Core.Agent;

/// <summary>Telemetry used when none is wired: every event is dropped.</summary>
public sealed class NullAgentTelemetry : IAgentTelemetry
{
    /// <summary>
    /// A shared singleton; it holds no state, so any number of callers can use it at once.
    /// </summary>
    public static readonly NullAgentTelemetry Instance = new();

    private NullAgentTelemetry() { }

    public void Track(AgentTelemetryEvent telemetryEvent) { }

    /// <summary>
    /// Returns the cached completed task, so awaiting it finishes synchronously.
    /// </summary>
    public Task TrackPromptCompositionAsync(string sessionId, PromptCompositionResult result, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task TrackModeExecutionAsync(string sessionId, string mode, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task TrackPolicyDecisionAsync(string sessionId, PolicyEvaluationResult decision, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task TrackModeExecutionWithDiagnosticsAsync(string sessionId, string mode, IReadOnlyList<string>? allowedToolGroups = null, string? executionProfileHint = null, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task TrackContinuationModeAsync(string sessionId, ContinuationMode continuationMode, string? parentTaskId = null, string? workItemId = null, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task TrackPromptSourceDiagnosticsAsync(string sessionId, IReadOnlyList<PromptSourceDiagnostics> sources, CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// Rule counts are accepted and discarded.
    /// </summary>
    public Task TrackRuleSourceLoadingAsync(string sessionId, string? workspaceRoot, int globalRuleCount, int modeRuleCount, CancellationToken cancellationToken = default) => Task.CompletedTask;
}

/// <summary>Policy controls used when none are wired: everything is allowed and nothing is redacted.</summary>
public sealed class NullAgentPolicyControlService : IAgentPolicyControlService
{
    public static readonly NullAgentPolicyControlService Instance = new();

    private NullAgentPolicyControlService() { }

    /// <summary>
    /// Each call builds a new default-constructed decision, so callers never receive the same
    /// object.
    /// </summary>
    public AgentPolicyDecision EvaluateCommand(string command, string arguments, string workingDirectory) => new();

    public AgentPolicyDecision EvaluatePath(string path) => new();

    public AgentPolicyDecision EvaluateModel(string modelId) => new();

    /// <summary>
    /// Returns the same string, so content leaves exactly as it came in.
    /// </summary>
    public string Redact(string content) => content;
}

/// <summary>Audit trail used when none is wired: nothing is kept.</summary>
public sealed class NullAgentAuditTrailService : IAgentAuditTrailService
{
    public static readonly NullAgentAuditTrailService Instance = new();

    private NullAgentAuditTrailService() { }

    public void Record(string sessionId, string eventType, IReadOnlyList<string> scope, string summary) { }

    /// <summary>
    /// Always empty, whatever was passed to Record, since Record keeps nothing.
    /// </summary>
    public IReadOnlyList<AgentAuditEntry> GetEntries(string sessionId) => Array.Empty<AgentAuditEntry>();
}

/// <summary>Optimization policy used when none is wired: the model is never bypassed and no metrics are kept.</summary>
public sealed class NullAgentOptimizationPolicyService : IAgentOptimizationPolicyService
{
    public static readonly NullAgentOptimizationPolicyService Instance = new();

    private NullAgentOptimizationPolicyService() { }

    /// <summary>
    /// Starting a run sets nothing up, so the Record calls that follow have no state to update.
    /// </summary>
    public void BeginRun(string sessionId) { }

    /// <summary>
    /// Returning false sends every request to the model.
    /// </summary>
    public bool ShouldBypassLlm(AgentRequest request, TaskType taskType, AgentIntent intent) => false;

    public void RecordDeterministicBypass(string sessionId, int llmCallsSaved, int estimatedTokenSavings, int latencySavingsMs) { }

    public void RecordScopeCacheHit(string sessionId) { }

    public void RecordUsageCacheHit(string sessionId) { }

    public void RecordImpactCacheHit(string sessionId) { }

    /// <summary>
    /// Returns a fresh metrics object on each call, since no counts are ever recorded.
    /// </summary>
    public OptimizationMetrics GetMetrics(string sessionId) => new();

    /// <summary>
    /// Hands the metadata back untouched and attaches nothing.
    /// </summary>
    public ResponseMetadata Attach(ResponseMetadata metadata, string sessionId) => metadata;
}
