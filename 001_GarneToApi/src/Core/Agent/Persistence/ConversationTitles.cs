/*
 * Turns a proposed conversation title into a title event draft. Normalize collapses whitespace and
 * rejects titles that are blank, longer than five words or over 80 characters. Draft wraps an
 * accepted title in an event entry with a fixed idempotency key and returns null when Normalize
 * rejects the title.
 */
using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Persistence;

public static class ConversationTitles
{
    public const string IdempotencyKey = "conversation-title:v1";

    public static string? Normalize(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return null;
        }
        // Splitting on any whitespace with empty entries dropped collapses runs of spaces, tabs
        // and newlines, so "  Fix\tthe  build " becomes "Fix the build".
        var words = title.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 5)
        {
            return null;
        }
        var candidate = string.Join(' ', words);
        return candidate.Length > 80 ? null : candidate;
    }

    public static ConversationEntryDraft? Draft(string conversationKey, string taskId, string? title)
    {
        var normalized = Normalize(title);
        return normalized is null
            ? null
            : new ConversationEntryDraft(
                conversationKey,
                ConversationEntryKind.Event,
                "event",
                string.Empty,
                taskId,
                null,
                IdempotencyKey,
                JsonSerializer.SerializeToElement(new { kind = "conversation_title", version = 1 }),
                Title: normalized);
    }
}
