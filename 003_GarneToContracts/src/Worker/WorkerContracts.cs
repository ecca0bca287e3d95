/*
 * Defines the JSON shapes of a worker task-creation request and two of its nested records,
 * serialized with System.Text.Json. Explicit JsonPropertyName attributes fix camelCase keys
 * independent of any naming policy. Optional fields carry JsonIgnore conditions, so a request with
 * only the basics stays a short payload.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Contracts.Worker;

/// <summary>
/// Only WorkspaceId, Prompt and Mode are required positionally. The next four optional fields have
/// no JsonIgnore, so under default options they are written even when null, for example
/// "conversationId": null. Every later field is dropped when null, and the two bools are dropped
/// when false. A payload holding only the three required keys therefore still writes those four
/// null keys. On read, System.Text.Json binds through this constructor, so a missing key takes its
/// parameter default.
/// </summary>
public sealed record WorkerTaskCreateRequest(
    [property: JsonPropertyName("workspaceId")] string WorkspaceId,
    [property: JsonPropertyName("prompt")] string Prompt,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("conversationId")] string? ConversationId = null,
    [property: JsonPropertyName("targetRelativePath")] string? TargetRelativePath = null,
    [property: JsonPropertyName("conversationContext")] IReadOnlyList<WorkerConversationMessage>? ConversationContext = null,
    [property: JsonPropertyName("idempotencyKey")] string? IdempotencyKey = null,
    [property: JsonPropertyName("originalPrompt")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? OriginalPrompt = null,
    [property: JsonPropertyName("taskType")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TaskType = null,
    [property: JsonPropertyName("providerSelection")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] WorkerProviderSelection? ProviderSelection = null,
    [property: JsonPropertyName("templateId")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? TemplateId = null,
    [property: JsonPropertyName("appDepth")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? AppDepth = null,
    [property: JsonPropertyName("images")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<WorkerImageAttachment>? Images = null,
    [property: JsonPropertyName("executionMode")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ExecutionMode = null,
    [property: JsonPropertyName("requestTaskType")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? RequestTaskType = null,
    [property: JsonPropertyName("editorSelection")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] WorkerEditorSelection? EditorSelection = null,
    [property: JsonPropertyName("interactiveSurfaceExpected")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool InteractiveSurfaceExpected = false,
    [property: JsonPropertyName("modelSettings")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] WorkerModelSettings? ModelSettings = null,
    [property: JsonPropertyName("originTaskType")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? OriginTaskType = null,
    [property: JsonPropertyName("suppressUserMessage")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool SuppressUserMessage = false,
    [property: JsonPropertyName("artifactFlow")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] WorkerArtifactFlow? ArtifactFlow = null,
    [property: JsonPropertyName("designDocuments")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? DesignDocuments = null,
    [property: JsonPropertyName("clientTurnId")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ClientTurnId = null,
    [property: JsonPropertyName("clientTurnSummary")][property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ClientTurnSummary = null);

/// <summary>
/// Has no JsonPropertyName attributes, so its keys follow the serializer's naming policy. Under
/// default options that gives "Kind", "ProjectSlug" and "StageKey", unlike the camelCase keys
/// elsewhere, and null slug or stage values are written out.
/// </summary>
public sealed record WorkerArtifactFlow(
    string Kind,
    string? ProjectSlug,
    string? StageKey);

/// <summary>
/// Binds "startLine", "endLine" and "text" to constructor parameters on read. A key absent from the
/// JSON leaves 0 for the line numbers or null for Text.
/// </summary>
public sealed record WorkerEditorSelection(
    [property: JsonPropertyName("startLine")] int StartLine,
    [property: JsonPropertyName("endLine")] int EndLine,
    [property: JsonPropertyName("text")] string Text);
