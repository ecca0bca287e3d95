/*
 * Reads the whole conversation log page by page, takes the non-summary entries after the point the
 * latest summary covers, holds back the newest messages, and asks the summarizer to fold the rest,
 * with the previous summary, into a JSON object. That object is appended as a new Summary entry:
 * Render turns it into headed text for the entry's content, and its fields are copied into the
 * payload next to coveredThroughEntryId, which CoveredThrough reads back on the next pass. A
 * summarizer failure or a non-object reply leaves the log unchanged and is reported through the
 * result.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent.Persistence;

namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// Compacts a conversation by appending a cited summary; nothing is deleted. The newest
/// <see cref="ConversationContextOptions.RecentMessagesToPreserve"/> messages stay outside the
/// summary, and the summary's coveredThroughEntryId tells readers which entries it stands for.
/// </summary>
public sealed class ConversationCompactor : IConversationCompactor
{
    /// <summary>
    /// Only these sections are rendered, in this order; other summary fields are still kept in the
    /// payload.
    /// </summary>
    private static readonly string[] Sections = ["goals", "pinned", "decisions", "facts", "done", "pending", "open", "entities"];

    private readonly IConversationLog _log;
    private readonly IConversationSummarizer _summarizer;
    private readonly ConversationContextOptions _options;

    public ConversationCompactor(IConversationLog log, IConversationSummarizer summarizer, IOptions<ConversationContextOptions> options)
    {
        _log = log;
        _summarizer = summarizer;
        _options = options.Value;
    }

    public async Task<ConversationCompactionResult> CompactAsync(string conversationKey, CancellationToken cancellationToken = default)
    {
        var entries = new List<ConversationEntry>();
        // Each next read starts from the last entry id of the previous page, and the loop stops
        // when a read returns nothing.
        for (var page = _log.Read(conversationKey, 0, 5000); page.Count > 0; page = _log.Read(conversationKey, page[^1].EntryId, 5000))
        {
            entries.AddRange(page);
        }

        var previous = entries.LastOrDefault(entry => entry.Kind == ConversationEntryKind.Summary);
        // Without an earlier summary every non-summary entry is open.
        var coveredBefore = previous is null ? 0 : CoveredThrough(previous);
        var open = entries.Where(entry => entry.EntryId > coveredBefore && entry.Kind != ConversationEntryKind.Summary).ToList();
        var messages = open.Where(entry => entry.Kind is ConversationEntryKind.UserMessage or ConversationEntryKind.AssistantMessage).ToList();
        var keep = Math.Max(0, _options.RecentMessagesToPreserve);
        // Cut just before the oldest kept message. Example: keep 2, open entries 1 to 9, messages
        // 3, 5 and 8: messages[^2] is 5, so entries through 4 are covered. Since more messages
        // exist than are kept, an earlier message is always open, so Last finds an entry. With as
        // many messages as kept or fewer, 0 covers nothing.
        var coverThrough = messages.Count <= keep ? 0
            : keep == 0 ? open[^1].EntryId
            : open.Last(entry => entry.EntryId < messages[^keep].EntryId).EntryId;
        var toSummarize = open.Where(entry => entry.EntryId <= coverThrough).ToList();
        // Nothing to summarize is reported as not compacted with no failure reason.
        if (toSummarize.Count == 0)
        {
            return new ConversationCompactionResult(false);
        }

        JsonElement summary;
        try
        {
            var text = await _summarizer.SummarizeAsync(new ConversationSummaryRequest(conversationKey, previous, toSummarize), cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(text);
            // Cloned because the parsed document is disposed at the end of the block.
            summary = document.RootElement.Clone();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new ConversationCompactionResult(false, ex.Message);
        }

        if (summary.ValueKind != JsonValueKind.Object)
        {
            return new ConversationCompactionResult(false, "The summary was not a JSON object.");
        }

        // A summarizer field named coveredThroughEntryId would replace this value.
        var payload = new Dictionary<string, object?> { ["coveredThroughEntryId"] = coverThrough };
        foreach (var property in summary.EnumerateObject())
        {
            payload[property.Name] = property.Value;
        }

        _log.Append(new ConversationEntryDraft(
            conversationKey,
            ConversationEntryKind.Summary,
            "assistant",
            Render(summary),
            IdempotencyKey: $"summary:{coverThrough}",
            Payload: JsonSerializer.SerializeToElement(payload)));
        return new ConversationCompactionResult(true, null, coverThrough);
    }

    /// <summary>
    /// A summary whose payload has no numeric coveredThroughEntryId is taken to cover through its
    /// own entry id.
    /// </summary>
    private static long CoveredThrough(ConversationEntry summary) =>
        summary.Payload is { ValueKind: JsonValueKind.Object } payload &&
        payload.TryGetProperty("coveredThroughEntryId", out var value) && value.TryGetInt64(out var covered)
            ? covered
            : summary.EntryId;

    /// <summary>One heading per non-empty section, one line per item with the entries it cites.</summary>
    internal static string Render(JsonElement summary)
    {
        var builder = new StringBuilder("## Conversation summary\n");
        foreach (var section in Sections)
        {
            if (!summary.TryGetProperty(section, out var items) || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() == 0)
            {
                continue;
            }

            builder.Append("### ").Append(section).Append('\n');
            foreach (var item in items.EnumerateArray())
            {
                // An item is a plain string or an object with "text", else "name"; items with
                // neither are skipped.
                var text = item.ValueKind == JsonValueKind.String ? item.GetString() : Field(item, "text") ?? Field(item, "name");
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                builder.Append("- ").Append(text);
                if (Field(item, "why") is { } why) builder.Append(" (why: ").Append(why).Append(')');
                if (Field(item, "status") is { } status) builder.Append(" [").Append(status).Append(']');
                if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("cites", out var cites) && cites.ValueKind == JsonValueKind.Array)
                {
                    // Cited ids are written as their raw JSON text, whatever their type.
                    builder.Append(" (entries ").Append(string.Join(", ", cites.EnumerateArray().Select(cite => cite.ToString()))).Append(')');
                }
                builder.Append('\n');
            }
        }

        // Drops the final newline; with no non-empty section only the heading is left.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Only string-valued properties count; numbers and other values give null.
    /// </summary>
    private static string? Field(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
