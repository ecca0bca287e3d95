/*
 * Defines the vocabulary and service contracts for tracking what agent actions did and whether
 * they were verified. An observation service turns each action into an AgentActionExecutionResult,
 * and a verification engine produces AgentVerificationResult values. A projector folds both kinds
 * of result into an AgentActionAwarenessState and condenses that state into a summary object or a
 * prompt string. The projector keeps no stored state of its own, so callers hold the state and
 * pass it back in on each call.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using GarneTo.Api.Core.Agent.Runtime;

namespace GarneTo.Api.Core.Agent.ActionAwareness;

/// <summary>
/// The converter writes these statuses as their names, so renaming a member changes the JSON.
/// Started is member zero, which makes it the value of any unset field.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AgentActionStatus
{
    Started,
    Succeeded,
    Failed,
    Blocked,
    Skipped
}

/// <summary>
/// Serialized by name. Generate, not Unknown, is the zero value that an unset field holds.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AgentActionType
{
    Generate,
    ReadFile,
    SearchWorkspace,
    ApplyPatch,
    RunCommand,
    Build,
    Test,
    Validate,
    Checkpoint,
    Compress,
    InvestigationTool,
    Unknown
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AgentVerificationLevel
{
    Execution,
    Structural,
    Compilation,
    Behavior,
    Objective
}

/// <summary>
/// Passed is member zero, so a default AgentVerificationStatus reads as Passed until it is set
/// explicitly.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AgentVerificationStatus
{
    Passed,
    Failed,
    Skipped,
    Blocked
}

public interface IActionObservationService
{
    /// <summary>
    /// Started results take no message. The Succeeded, Failed and Blocked factories each add one,
    /// Failed and Blocked also take a failureType, and only Succeeded and Failed accept
    /// changedFiles.
    /// </summary>
    AgentActionExecutionResult CreateStarted(
        string taskId,
        AgentActionType actionType,
        string toolName,
        string? targetPath = null,
        IReadOnlyDictionary<string, string>? metadata = null,
        string? actionId = null);

    AgentActionExecutionResult CreateSucceeded(
        string taskId,
        AgentActionType actionType,
        string toolName,
        string message,
        string? targetPath = null,
        IReadOnlyList<string>? changedFiles = null,
        IReadOnlyDictionary<string, string>? metadata = null,
        string? actionId = null);

    AgentActionExecutionResult CreateFailed(
        string taskId,
        AgentActionType actionType,
        string toolName,
        string failureType,
        string message,
        string? targetPath = null,
        IReadOnlyList<string>? changedFiles = null,
        IReadOnlyDictionary<string, string>? metadata = null,
        string? actionId = null);

    AgentActionExecutionResult CreateBlocked(
        string taskId,
        AgentActionType actionType,
        string toolName,
        string failureType,
        string message,
        string? targetPath = null,
        IReadOnlyDictionary<string, string>? metadata = null,
        string? actionId = null);

    AgentObservation ToCompatibilityObservation(AgentActionExecutionResult result);
}

public interface IActionVerificationEngine
{
    Task<AgentVerificationResult> VerifyExecutionAsync(
        ActionVerificationRequest request,
        CancellationToken cancellationToken = default);

    Task<AgentVerificationResult> VerifyStructuralAsync(
        ActionVerificationRequest request,
        CancellationToken cancellationToken = default);

    Task<AgentVerificationResult> VerifyBuildAsync(
        ActionVerificationRequest request,
        CancellationToken cancellationToken = default);

    Task<AgentVerificationResult> VerifyTestsAsync(
        ActionVerificationRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The only check here that runs synchronously and takes no CancellationToken.
    /// </summary>
    AgentVerificationResult VerifyObjective(ActionVerificationRequest request);
}

public interface IActionAwarenessStateProjector
{
    AgentActionAwarenessState ApplyExecution(
        AgentActionAwarenessState current,
        AgentActionExecutionResult result);

    AgentActionAwarenessState ApplyVerification(
        AgentActionAwarenessState current,
        AgentVerificationResult result);

    AgentActionAwarenessSummary BuildSummary(AgentActionAwarenessState state);

    string BuildPromptSummary(AgentActionAwarenessState state);
}
