using System.Text.Json.Serialization;

namespace GarneTo.Contracts.Worker;

/// <summary>
/// Нормализованный ответ на чтение бинарного файла проекта для предпросмотра.
/// </summary>
public sealed record WorkspaceAssetResponse(
    [property: JsonPropertyName("relativePath")] string RelativePath,
    [property: JsonPropertyName("mediaType")] string MediaType,
    [property: JsonPropertyName("base64Data")] string Base64Data);
