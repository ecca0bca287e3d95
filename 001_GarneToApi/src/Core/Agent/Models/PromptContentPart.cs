/*
 * One piece of prompt content, either text or an image; each factory method fills only the fields
 * that match its Type.
 */
namespace GarneTo.Api.Core.Agent.Models;

public sealed class PromptContentPart
{
    public PromptContentPartType Type { get; init; }

    public static PromptContentPart FromText(string text) => new()
    {
        Type = PromptContentPartType.Text,
        Text = text,
    };

    /// <summary>
    /// The image is passed as a base64 string together with its MIME type.
    /// </summary>
    public static PromptContentPart FromImage(string base64, string mimeType) => new()
    {
        Type = PromptContentPartType.Image,
        ImageBase64 = base64,
        ImageMimeType = mimeType,
    };

    public string? Text { get; init; }

    public string? ImageBase64 { get; init; }

    public string? ImageMimeType { get; init; }
}
