using System.Text.Json.Serialization;

namespace GarneTo.Contracts.Worker;

/// <summary>
/// Нормализованный ответ на чтение текстового файла проекта.
/// </summary>
public sealed record WorkspaceFileResponse(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("relativePath")] string RelativePath,
    [property: JsonPropertyName("extension")] string Extension,
    [property: JsonPropertyName("content")] string Content);
