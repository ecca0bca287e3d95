/*
 * Immutable request and response records for a worker's JSON API, serialized with System.Text.Json
 * under the fixed camelCase names set by JsonPropertyName. They cover listing conversations,
 * reading and saving conversation messages, resolving a query to relative paths within a
 * workspace, and opening or reporting the current workspace.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GarneTo.Contracts.Worker;

public sealed record WorkerConversationListResponse(
    [property: JsonPropertyName("conversations")] IReadOnlyList<WorkerConversationSummary> Conversations);

public sealed record WorkerConversationMessagesResponse(
    [property: JsonPropertyName("conversationId")] string ConversationId,
    [property: JsonPropertyName("messages")] IReadOnlyList<WorkerConversationMessage> Messages);

/// <summary>
/// The idempotency key travels in the body beside the messages; this record only carries it and
/// checks nothing.
/// </summary>
public sealed record SaveWorkerConversationMessagesRequest(
    [property: JsonPropertyName("messages")] IReadOnlyList<WorkerConversationMessage> Messages,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey);

/// <summary>
/// Candidate paths default to null, so callers may omit them; default serializer options still
/// write the property as null.
/// </summary>
public sealed record WorkerResolveRequest(
    [property: JsonPropertyName("workspaceId")] string WorkspaceId,
    [property: JsonPropertyName("query")] string Query,
    [property: JsonPropertyName("candidateRelativePaths")] IReadOnlyList<string>? CandidateRelativePaths = null);

public sealed record WorkerResolveResponse(
    [property: JsonPropertyName("matches")] IReadOnlyList<WorkerResolveMatch> Matches);

/// <summary>
/// Confidence has no range enforced here, and reason is optional.
/// </summary>
public sealed record WorkerResolveMatch(
    [property: JsonPropertyName("relativePath")] string RelativePath,
    [property: JsonPropertyName("confidence")] double Confidence,
    [property: JsonPropertyName("reason")] string? Reason = null);

public sealed record OpenWorkspaceRequest(
    [property: JsonPropertyName("workspaceRoot")] string WorkspaceRoot);

public sealed record OpenWorkspaceResponse(
    [property: JsonPropertyName("workspaceId")] string WorkspaceId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("workspaceRoot")] string WorkspaceRoot);

/// <summary>
/// Same three fields and JSON names as OpenWorkspaceResponse, but a separate type, so the two do
/// not convert implicitly.
/// </summary>
public sealed record CurrentWorkspaceResponse(
    [property: JsonPropertyName("workspaceId")] string WorkspaceId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("workspaceRoot")] string WorkspaceRoot);
