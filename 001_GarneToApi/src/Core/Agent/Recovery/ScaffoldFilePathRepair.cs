using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Repairs a generated file path that ends in a bare dot by inferring the missing extension from the content.
/// </summary>
public static class ScaffoldFilePathRepair
{
    /// <summary>
    /// Returns the normalized path. When the path ends in a dot and the extension can be inferred,
    /// <paramref name="repairedFrom"/> holds the original; when it cannot, <paramref name="unrecoverable"/> is set.
    /// </summary>
    public static string Normalize(string? path, string? content, out string? repairedFrom, out bool unrecoverable)
    {
        repairedFrom = null;
        unrecoverable = false;

        var normalized = (path ?? string.Empty).Replace('\\', '/').Trim();
        // Only a path ending in a bare dot is repaired; anything else comes back just
        // slash-normalised and trimmed.
        if (normalized.Length == 0 || !normalized.EndsWith('.'))
        {
            return normalized;
        }

        var extension = InferExtension(content);
        if (extension is null)
        {
            unrecoverable = true;
            return normalized;
        }

        repairedFrom = normalized;
        return normalized + extension;
    }

    private static string? InferExtension(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        var trimmed = content.Trim();
        // Only JSON can be inferred, so content not starting with an array or object bracket is
        // unrecoverable.
        if (trimmed[0] is not ('[' or '{'))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(
                trimmed,
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            // The extension has no dot because the path already ends in one: "config." becomes
            // "config.json".
            return "json";
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
