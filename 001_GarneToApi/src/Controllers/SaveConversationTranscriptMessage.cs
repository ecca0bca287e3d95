/*
 * Holds one transcript message: role and content required, everything else optional.
 */
namespace GarneTo.Api.Controllers;

public sealed record SaveConversationTranscriptMessage(string Role, string Content, string? Id = null, string? Kind = null, string? At = null, System.Text.Json.JsonElement? Metadata = null);
