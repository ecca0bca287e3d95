/*
 * Carries a session id and workspace root as the JSON fields sessionId and workspaceRoot.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed record CompactConversationRequest(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("workspaceRoot")] string WorkspaceRoot);
