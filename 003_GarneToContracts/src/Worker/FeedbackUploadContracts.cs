using System.Text.Json.Serialization;

namespace GarneTo.Contracts.Worker;

/// <summary>
/// Загрузка скриншота в каталог обратной связи.
/// </summary>
public sealed record SaveFeedbackScreenshotRequest([property: JsonPropertyName("dataUrl")] string DataUrl);

/// <summary>
/// Нормализованный путь сохранённого скриншота обратной связи.
/// </summary>
public sealed record SaveFeedbackScreenshotResponse(
    [property: JsonPropertyName("relativePath")] string RelativePath);

/// <summary>
/// Загрузка сгенерированного изображения в проект.
/// </summary>
public sealed record SaveGeneratedImageRequest(
    [property: JsonPropertyName("dataUrl")] string DataUrl,
    [property: JsonPropertyName("fileName")] string? FileName = null);

/// <summary>
/// Нормализованный путь сохранённого сгенерированного изображения.
/// </summary>
public sealed record SaveGeneratedImageResponse(
    [property: JsonPropertyName("relativePath")] string RelativePath);
