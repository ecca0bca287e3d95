/*
 * A conversation entry with role and content, plus optional Id, Kind, At and JSON metadata.
 */
using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Context;

public sealed record ConversationClientEntry(
    string Role,
    string Content,
    string? Id = null,
    string? Kind = null,
    string? At = null,
    JsonElement? Metadata = null);
