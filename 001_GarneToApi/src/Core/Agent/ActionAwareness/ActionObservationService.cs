/*
 * Builds AgentActionExecutionResult records for each step of an action (started, succeeded,
 * failed, blocked) and maps any such record to the runtime AgentObservation shape. Each factory
 * stamps the current UTC time and uses the caller's actionId, or a new GUID in 32-digit "N" form
 * when none is given. Passing the Started record's ActionId into the terminal call lets both
 * records share one id. Metadata is copied into a new case-insensitive dictionary, so later edits
 * to the caller's map do not show. Keys that differ only by case make that copy throw.
 */
using GarneTo.Api.Core.Agent.Runtime;

namespace GarneTo.Api.Core.Agent.ActionAwareness;

/// <summary>
/// Creates and compresses structured action execution observations.
/// </summary>
public sealed class ActionObservationService : IActionObservationService
{
    /// <summary>
    /// Creates a Started action observation.
    /// </summary>
    public AgentActionExecutionResult CreateStarted(
        string taskId,
        AgentActionType actionType,
        string toolName,
        string? targetPath = null,
        IReadOnlyDictionary<string, string>? metadata = null,
        string? actionId = null)
    {
        // The message is generated from the formatted type, e.g. "Started apply_patch using X.".
        // Started records carry no failure type and no changed files.
        return new AgentActionExecutionResult
        {
            ActionId = actionId ?? Guid.NewGuid().ToString("N"),
            TaskId = taskId,
            ActionType = actionType,
            ToolName = toolName,
            Status = AgentActionStatus.Started,
            Message = $"Started {FormatActionType(actionType)} using {toolName}.",
            TargetPath = targetPath,
            Metadata = metadata != null
                ? new Dictionary<string, string>(metadata, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            Timestamp = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Creates a terminal success observation.
    /// </summary>
    public AgentActionExecutionResult CreateSucceeded(
        string taskId,
        AgentActionType actionType,
        string toolName,
        string message,
        string? targetPath = null,
        IReadOnlyList<string>? changedFiles = null,
        IReadOnlyDictionary<string, string>? metadata = null,
        string? actionId = null)
    {
        // A null changedFiles becomes an empty array, so ChangedFiles.Count reads 0 instead of
        // failing when the projector checks it.
        return new AgentActionExecutionResult
        {
            ActionId = actionId ?? Guid.NewGuid().ToString("N"),
            TaskId = taskId,
            ActionType = actionType,
            ToolName = toolName,
            Status = AgentActionStatus.Succeeded,
            Message = message,
            TargetPath = targetPath,
            ChangedFiles = changedFiles ?? Array.Empty<string>(),
            Metadata = metadata != null
                ? new Dictionary<string, string>(metadata, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            Timestamp = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Creates a terminal failure observation (error/unhandled exception).
    /// </summary>
    public AgentActionExecutionResult CreateFailed(
        string taskId,
        AgentActionType actionType,
        string toolName,
        string failureType,
        string message,
        string? targetPath = null,
        IReadOnlyList<string>? changedFiles = null,
        IReadOnlyDictionary<string, string>? metadata = null,
        string? actionId = null)
    {
        // Failed records carry both a failure type and any changed files. The projector records
        // the failure type but not the files for this status.
        return new AgentActionExecutionResult
        {
            ActionId = actionId ?? Guid.NewGuid().ToString("N"),
            TaskId = taskId,
            ActionType = actionType,
            ToolName = toolName,
            Status = AgentActionStatus.Failed,
            FailureType = failureType,
            Message = message,
            TargetPath = targetPath,
            ChangedFiles = changedFiles ?? Array.Empty<string>(),
            Metadata = metadata != null
                ? new Dictionary<string, string>(metadata, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            Timestamp = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Creates a terminal blocked observation (policy/approval/human blocked).
    /// </summary>
    public AgentActionExecutionResult CreateBlocked(
        string taskId,
        AgentActionType actionType,
        string toolName,
        string failureType,
        string message,
        string? targetPath = null,
        IReadOnlyDictionary<string, string>? metadata = null,
        string? actionId = null)
    {
        // Blocked records keep a failure type, but the projector adds only Failed types to its
        // recoverable-failure set. Blocked gets a fixed recommendation instead.
        return new AgentActionExecutionResult
        {
            ActionId = actionId ?? Guid.NewGuid().ToString("N"),
            TaskId = taskId,
            ActionType = actionType,
            ToolName = toolName,
            Status = AgentActionStatus.Blocked,
            FailureType = failureType,
            Message = message,
            TargetPath = targetPath,
            Metadata = metadata != null
                ? new Dictionary<string, string>(metadata, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            Timestamp = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Converts a structured action result to a compatibility AgentObservation.
    /// </summary>
    public GarneTo.Api.Core.Agent.Runtime.AgentObservation ToCompatibilityObservation(
        AgentActionExecutionResult result)
    {
        // The type string is "<action>_<status>", e.g. ApplyPatch with Failed gives
        // "apply_patch_failed". Statuses other than the five listed fall back to the lowercased
        // enum name.
        var observationType = result.Status switch
        {
            AgentActionStatus.Started => $"{FormatActionType(result.ActionType)}_started",
            AgentActionStatus.Succeeded => $"{FormatActionType(result.ActionType)}_succeeded",
            AgentActionStatus.Failed => $"{FormatActionType(result.ActionType)}_failed",
            AgentActionStatus.Blocked => $"{FormatActionType(result.ActionType)}_blocked",
            AgentActionStatus.Skipped => $"{FormatActionType(result.ActionType)}_skipped",
            _ => $"{FormatActionType(result.ActionType)}_{result.Status.ToString().ToLowerInvariant()}"
        };

        // Only four fields are carried over. Ids, failure type, target path, changed files and
        // metadata are not part of the observation.
        return new GarneTo.Api.Core.Agent.Runtime.AgentObservation
        {
            Type = observationType,
            Message = result.Message,
            Source = result.ToolName,
            CreatedAt = result.Timestamp
        };
    }

    /// <summary>
    /// Uses the same name mapping as the projector's helper, so names match between the observation
    /// types and the awareness summaries.
    /// </summary>
    private static string FormatActionType(AgentActionType actionType) =>
        actionType switch
        {
            AgentActionType.Generate => "generate",
            AgentActionType.ReadFile => "read_file",
            AgentActionType.SearchWorkspace => "search_workspace",
            AgentActionType.ApplyPatch => "apply_patch",
            AgentActionType.RunCommand => "run_command",
            AgentActionType.Build => "build",
            AgentActionType.Test => "test",
            AgentActionType.Validate => "validate",
            AgentActionType.Checkpoint => "checkpoint",
            AgentActionType.Compress => "compress",
            AgentActionType.InvestigationTool => "investigation_tool",
            _ => "unknown"
        };
}
