using System.Text.Json;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Sdlc;

public static partial class SdlcWorkItems
{
    /// <summary>
    /// Reads {"items":[{"title","description","acceptance":[...]}]}: at most 50 drafts, each one
    /// validated; a reply that is not that shape saves nothing.
    /// </summary>
    internal static IReadOnlyList<SdlcWorkItemDraft> ParseProposals(string text)
    {
        // A reply with no extractable JSON object fails before any parsing.
        if (!JsonResponseExtractor.TryExtractCompleteJsonObject(text, out var json, out _))
            throw new SdlcProjectException("The work item proposal was not valid JSON; nothing was saved.");
        try
        {
            using var document = JsonDocument.Parse(json);
            // Items past 50 are dropped silently. title is required; description and acceptance
            // are optional, and null strings become empty.
            var drafts = document.RootElement.GetProperty("items").EnumerateArray().Take(50)
                .Select(item => new SdlcWorkItemDraft(
                    item.GetProperty("title").GetString()?.Trim() ?? string.Empty,
                    item.TryGetProperty("description", out var description) ? description.GetString() ?? string.Empty : string.Empty,
                    item.TryGetProperty("acceptance", out var acceptance)
                        ? acceptance.EnumerateArray().Select(value => value.GetString() ?? string.Empty).ToArray()
                        : [],
                    null,
                    null))
                .ToArray();
            // Every draft is validated before any is returned, so one invalid draft rejects the
            // whole reply.
            foreach (var draft in drafts) Validate(draft);
            return drafts;
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Missing properties and wrong value kinds surface as these exception types.
            throw new SdlcProjectException("The work item proposal was not in the expected shape; nothing was saved.");
        }
    }
}
