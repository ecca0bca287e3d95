using System.Text.Json.Serialization;

namespace GarneTo.Contracts.Worker;

/// <summary>
/// A base64-encoded image passed to the worker.
/// Format: <c>{ id, base64, mimeType?, name? }</c>.
/// </summary>
public sealed record WorkerImageAttachment(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("base64")] string Base64,
    [property: JsonPropertyName("mimeType")] string? MimeType,
    [property: JsonPropertyName("name")] string? Name = null);
