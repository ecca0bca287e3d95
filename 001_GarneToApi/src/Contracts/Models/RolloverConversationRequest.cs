/*
 * Carries a session id and workspace root, plus an optional newSessionId that stays null when the
 * JSON omits it.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

public sealed record RolloverConversationRequest(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("workspaceRoot")] string WorkspaceRoot,
    [property: JsonPropertyName("newSessionId")] string? NewSessionId = null);
