/*
 * Fetches past entries of one conversation using the first mode the request fills in: explicit
 * ids, then an id range, then a text search, and otherwise the whole log. Whatever the source,
 * candidates are ordered newest first and cut to a clamped count. Each is then kept only while the
 * running total stays within a fixed token cap.
 */
using GarneTo.Api.Core.Agent.Persistence;

namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// Max is clamped to between 1 and 100 by Recall.
/// </summary>
public sealed record RecallConversationRequest(
    IReadOnlyList<long>? EntryIds = null,
    long? FromEntryId = null,
    long? ToEntryId = null,
    string? Query = null,
    int Max = 10);

public sealed class RecallConversationTool
{
    /// <summary>
    /// Upper limit on the combined estimated tokens of all returned entries.
    /// </summary>
    private const int MaximumOutputTokens = 4000;
    private const int ReadPageSize = 5000;

    private readonly IConversationLog conversationLog;

    public RecallConversationTool(IConversationLog conversationLog)
    {
        this.conversationLog = conversationLog;
    }

    public IReadOnlyList<ConversationEntry> Recall(
        string conversationKey,
        RecallConversationRequest request)
    {
        // A blank key returns an empty list without touching the log.
        if (string.IsNullOrWhiteSpace(conversationKey))
        {
            return Array.Empty<ConversationEntry>();
        }

        // Keeps the count in range: 0 or a negative value becomes 1, and 500 becomes 100.
        var maximumEntries = Math.Clamp(request.Max, 1, 100);
        IEnumerable<ConversationEntry> candidates;
        if (request.EntryIds is { Count: > 0 })
        {
            // Non-positive ids are dropped and duplicates merge. Ids {3, 40} read the range 3 to
            // 40 and keep only those two entries.
            var ids = request.EntryIds.Where(id => id > 0).ToHashSet();
            candidates = ids.Count == 0
                ? Array.Empty<ConversationEntry>()
                : conversationLog.ReadRange(conversationKey, ids.Min(), ids.Max())
                    .Where(entry => ids.Contains(entry.EntryId));
        }
        else if (request.FromEntryId is not null || request.ToEntryId is not null)
        {
            // A missing or sub-1 start becomes 1, and a missing end becomes long.MaxValue. The end
            // is never below the start, so from 10 to 5 reads 10 to 10.
            var lower = Math.Max(1, request.FromEntryId ?? 1);
            var upper = Math.Max(lower, request.ToEntryId ?? long.MaxValue);
            candidates = conversationLog.ReadRange(conversationKey, lower, upper);
        }
        else if (!string.IsNullOrWhiteSpace(request.Query))
        {
            // The query is trimmed, and the clamped count also limits the search.
            candidates = conversationLog.Search(conversationKey, request.Query.Trim(), maximumEntries);
        }
        else
        {
            candidates = ReadAll(conversationKey);
        }

        var selected = new List<ConversationEntry>();
        var outputTokens = 0;
        // Takes the newest entries first, so the token cap below trims older ones.
        foreach (var entry in candidates
                     .OrderByDescending(entry => entry.EntryId)
                     .Take(maximumEntries))
        {
            var tokens = TokenEstimator.Estimate(entry.Content);
            // An entry that does not fit is skipped, but the loop goes on, so a smaller older
            // entry can still be added. For example, entries of 3500 and then 800 tokens keep the
            // first and skip the second. A later 400-token entry is then added, bringing the total
            // to 3900.
            if (outputTokens + tokens <= MaximumOutputTokens)
            {
                selected.Add(entry);
                outputTokens += tokens;
            }
        }

        return selected;
    }

    /// <summary>
    /// Pages through the log until a page comes back empty or shorter than the page size.
    /// </summary>
    private IReadOnlyList<ConversationEntry> ReadAll(string conversationKey)
    {
        var entries = new List<ConversationEntry>();
        long sinceEntryId = 0;
        while (true)
        {
            var page = conversationLog.Read(conversationKey, sinceEntryId, ReadPageSize);
            if (page.Count == 0)
            {
                return entries;
            }

            entries.AddRange(page);
            // The last entry's id becomes the cursor for the next read.
            sinceEntryId = page[^1].EntryId;
            if (page.Count < ReadPageSize)
            {
                return entries;
            }
        }
    }
}
