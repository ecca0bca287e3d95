using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// UI-facing conversation row.
/// </summary>
public sealed record ConversationDisplayEntry(
    [property: JsonPropertyName("entryId")] long EntryId,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("content")] string Content,
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("at")] string At,
    [property: JsonPropertyName("metadata")] JsonElement? Metadata);
