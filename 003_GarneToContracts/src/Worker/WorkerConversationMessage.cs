/*
 * Holds one conversation message as a JSON pair of role and content strings.
 */
using System.Text.Json.Serialization;

namespace GarneTo.Contracts.Worker;

public sealed record WorkerConversationMessage(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("content")] string Content);
