/*
 * Defines the JSON payloads a worker sends for its events (narration, approval, file change,
 * completion, failure), along with the HTTP route templates under /worker/v1 and an inventory that
 * pairs each route with an identifier, an owner label and its allowed methods. The
 * JsonPropertyName attributes fix the camelCase wire names apart from the C# property names.
 * Renaming a property therefore leaves the JSON unchanged, but editing an attribute string changes
 * what peers must parse. The routes are plain string constants and nothing here builds or
 * validates them.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using GarneTo.Contracts.Common;

namespace GarneTo.Contracts.Worker;

/// <summary>
/// IsFinal defaults to false, so a narration built with only its text is treated as a non-final
/// chunk unless the caller says otherwise.
/// </summary>
public sealed record WorkerNarrationEventPayload(
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("isFinal")] bool IsFinal = false);

/// <summary>
/// RiskLevel is a free-form string, not an enum, so this record places no limit on its values.
/// </summary>
public sealed record WorkerApprovalEventPayload(
    [property: JsonPropertyName("approvalId")] string ApprovalId,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("riskLevel")] string RiskLevel);

/// <summary>
/// ChangeKind is also an unconstrained string, and RelativePath is carried exactly as given.
/// </summary>
public sealed record WorkerFileChangedEventPayload(
    [property: JsonPropertyName("relativePath")] string RelativePath,
    [property: JsonPropertyName("changeKind")] string ChangeKind);

public sealed record WorkerCompletionEventPayload(
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("runId")] string RunId);

/// <summary>
/// Retryable is carried as a plain flag alongside the code and message, and nothing in this record
/// acts on it.
/// </summary>
public sealed record WorkerFailureEventPayload(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("retryable")] bool Retryable);

public static class WorkerApiRoutes
{
    /// <summary>
    /// Every other constant repeats this prefix literally instead of being built from Base, so
    /// changing Base alone moves no route.
    /// </summary>
    public const string Base = "/worker/v1";
    public const string Health = "/worker/v1/health";
    public const string SessionToken = "/worker/v1/session/token";
    public const string SessionStatus = "/worker/v1/session/status";
    public const string WorkspaceOpen = "/worker/v1/workspaces/open";
    public const string WorkspaceCurrent = "/worker/v1/workspaces/current";
    public const string WorkspaceTree = "/worker/v1/workspaces/tree";
    /// <summary>
    /// The {*relativePath} segment is a catch-all, so it captures the rest of the path including
    /// slashes. For example, /worker/v1/workspaces/files/src/app/main.cs binds relativePath to
    /// "src/app/main.cs".
    /// </summary>
    public const string WorkspaceFile = "/worker/v1/workspaces/files/{*relativePath}";
    public const string WorkspaceAsset = "/worker/v1/workspaces/assets/{*relativePath}";
    public const string WorkspaceFeedbackScreenshot = "/worker/v1/workspaces/feedback-screenshots";
    public const string WorkspaceGeneratedImage = "/worker/v1/workspaces/generated-images";
    public const string Tasks = "/worker/v1/tasks";
    /// <summary>
    /// Brace segments such as {taskId} are placeholders, so callers must substitute a value before
    /// using the string as a URL.
    /// </summary>
    public const string Task = "/worker/v1/tasks/{taskId}";
    public const string TaskEvents = "/worker/v1/tasks/{taskId}/events";
    public const string TaskInterject = "/worker/v1/tasks/{taskId}/interject";
    public const string TaskReview = "/worker/v1/tasks/{taskId}/review";
    public const string TaskPause = "/worker/v1/tasks/{taskId}/pause";
    public const string TaskResume = "/worker/v1/tasks/{taskId}/resume";
    public const string TaskRetry = "/worker/v1/tasks/{taskId}/retry";
    public const string TaskApprove = "/worker/v1/tasks/{taskId}/approve";
    public const string TaskReject = "/worker/v1/tasks/{taskId}/reject";
    public const string TaskCancel = "/worker/v1/tasks/{taskId}/cancel";
    public const string TaskRollback = "/worker/v1/tasks/{taskId}/rollback";
    public const string Runs = "/worker/v1/runs";
    public const string Run = "/worker/v1/runs/{runId}";
    public const string Conversations = "/worker/v1/conversations";
    public const string Conversation = "/worker/v1/conversations/{conversationId}";
    public const string ConversationMessages = "/worker/v1/conversations/{conversationId}/messages";
    /// <summary>
    /// Risk and Checkpoints sit under tasks/{taskId} even though their names lack the Task prefix.
    /// </summary>
    public const string Risk = "/worker/v1/tasks/{taskId}/risk";
    public const string Checkpoints = "/worker/v1/tasks/{taskId}/checkpoints";
    /// <summary>
    /// Resolve hangs directly off the base path, yet the inventory files it under
    /// "workspace.resolve".
    /// </summary>
    public const string Resolve = "/worker/v1/resolve";
    public const string CursorEdit = "/worker/v1/editing/cursor";
    public const string InlineEdit = "/worker/v1/editing/inline";
    public const string RepositoryIndex = "/worker/v1/repository/index";
    public const string Pilot = "/worker/v1/pilot";
    public const string Replay = "/worker/v1/replay";
    public const string ProviderTest = "/worker/v1/providers/test";

    /// <summary>
    /// Holds one entry for each route constant except Base, 36 in all, each given an id, the owner
    /// "worker", a method string and the route. Several methods are joined with "|", as in
    /// "GET|DELETE". The list is built once, and a new route constant appears here only if an entry
    /// is added by hand.
    /// </summary>
    public static IReadOnlyList<EndpointOwnership> Inventory { get; } =
    [
        new("worker.health", "worker", "GET", Health),
        new("worker.session-token", "worker", "POST", SessionToken),
        new("worker.session-status", "worker", "GET", SessionStatus),
        new("workspace.open", "worker", "POST", WorkspaceOpen),
        new("workspace.current", "worker", "GET|DELETE", WorkspaceCurrent),
        new("workspace.tree", "worker", "GET", WorkspaceTree),
        new("workspace.file", "worker", "GET", WorkspaceFile),
        new("workspace.asset", "worker", "GET", WorkspaceAsset),
        new("workspace.feedback-screenshot", "worker", "POST", WorkspaceFeedbackScreenshot),
        new("workspace.generated-image", "worker", "POST", WorkspaceGeneratedImage),
        new("task.create-list", "worker", "GET|POST", Tasks),
        new("task.get", "worker", "GET", Task),
        new("task.events", "worker", "GET", TaskEvents),
        new("task.interject", "worker", "POST", TaskInterject),
        new("task.review", "worker", "POST", TaskReview),
        new("task.pause", "worker", "POST", TaskPause),
        new("task.resume", "worker", "POST", TaskResume),
        new("task.retry", "worker", "POST", TaskRetry),
        new("task.approve", "worker", "POST", TaskApprove),
        new("task.reject", "worker", "POST", TaskReject),
        new("task.cancel", "worker", "POST", TaskCancel),
        new("task.rollback", "worker", "POST", TaskRollback),
        new("run.list", "worker", "GET", Runs),
        new("run.get", "worker", "GET", Run),
        new("conversation.list-create", "worker", "GET|POST", Conversations),
        new("conversation.get-delete", "worker", "GET|DELETE", Conversation),
        new("conversation.messages", "worker", "GET|POST", ConversationMessages),
        new("task.risk", "worker", "GET", Risk),
        new("task.checkpoints", "worker", "GET", Checkpoints),
        new("workspace.resolve", "worker", "POST", Resolve),
        new("editing.cursor", "worker", "POST", CursorEdit),
        new("editing.inline", "worker", "POST", InlineEdit),
        new("repository.index", "worker", "GET|POST", RepositoryIndex),
        new("pilot.execute", "worker", "POST", Pilot),
        new("failure.replay", "worker", "POST", Replay),
        new("provider.test", "worker", "POST", ProviderTest)
    ];
}
