/*
 * Builds the message list for a model from a conversation's stored log, fitting it within a token
 * budget. Assemble reads the log page by page through ReadAll and takes the latest summary entry,
 * whose payload supplies pinned items and a covered-through point. Pinned items and the summary
 * text form a fixed prefix. Later entries become candidate messages, with consecutive tool work
 * merged into settled units. Candidates are chosen newest-first against the remaining budget, and
 * kept tool units then get their full bodies back while budget lasts. The result is returned in
 * chronological order.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Persistence;

namespace GarneTo.Api.Core.Agent.Context;

public sealed class ConversationContextAssembler : IConversationContextAssembler
{
    private readonly IConversationLog conversationLog;
    /// <summary>
    /// ReadAll treats a page shorter than this as the end of the log.
    /// </summary>
    private const int ReadPageSize = 5000;

    public ConversationContextAssembler(IConversationLog conversationLog)
    {
        this.conversationLog = conversationLog;
    }

    public AssembledConversationContext Assemble(string conversationKey, int tokenBudget, bool includeToolWork = false)
    {
        if (string.IsNullOrWhiteSpace(conversationKey))
        {
            // A blank key returns an empty context with last-entry id 0 and never reads the log.
            return new AssembledConversationContext([], null, [], 0);
        }

        var entries = ReadAll(conversationKey.Trim());
        if (entries.Count == 0)
        {
            return new AssembledConversationContext([], null, [], 0);
        }

        // Only the latest summary is used; earlier summary entries are ignored.
        var summary = entries.LastOrDefault(entry => entry.Kind == ConversationEntryKind.Summary);
        // Pinned items and summary text are charged against the budget before any history is
        // chosen, so a large prefix can leave no room for history.
        var pinnedItems = ReadPinnedItems(summary?.Payload);
        var promptMessages = new List<AgentConversationMessage>();
        var promptTokens = 0;
        foreach (var pinned in pinnedItems)
        {
            promptMessages.Add(new AgentConversationMessage { Role = "assistant", Content = pinned });
            promptTokens += TokenEstimator.Estimate(pinned, ContentKind.English);
        }
        if (summary is not null && !string.IsNullOrWhiteSpace(summary.Content))
        {
            promptMessages.Add(new AgentConversationMessage { Role = "assistant", Content = summary.Content });
            promptTokens += TokenEstimator.Estimate(summary.Content, ContentKind.English);
        }

        // Entries at or below this id are treated as covered by the summary and skipped. With no
        // summary it is 0, so every entry is kept. A summary without a usable
        // coveredThroughEntryId covers everything up to its own EntryId.
        var coveredThroughEntryId = summary is null ? 0 : ReadCoveredThroughEntryId(summary.Payload) ?? summary.EntryId;
        // Consecutive work entries (tool calls with their results and retries) coalesce into
        // one settled unit.
        var candidates = new List<(AgentConversationMessage Message, IReadOnlyList<ConversationToolWork.WorkItem>? Work)>();
        var work = new List<ConversationToolWork.WorkItem>();

        // Flushes pending work as one tool message holding the compact form. It keeps the settled
        // items so the body pass can expand them later. It runs before each visible message,
        // keeping tool units in their place between messages, and once after the loop.
        void Settle()
        {
            if (work.Count == 0)
            {
                return;
            }

            var settled = ConversationToolWork.Settle([.. work]);
            candidates.Add((new AgentConversationMessage { Role = "tool", Content = ConversationToolWork.Compact(settled) }, settled));
            work.Clear();
        }

        foreach (var entry in entries.Where(entry => entry.EntryId > coveredThroughEntryId))
        {
            switch (entry.Kind)
            {
                // If this guard fails, the entry falls to default, where DescribeOutcome is tried
                // instead.
                case ConversationEntryKind.Event when includeToolWork && ConversationToolWork.Describe(entry) is { } step:
                    work.Add(step);
                    break;

                case ConversationEntryKind.UserMessage:
                case ConversationEntryKind.AssistantMessage:
                    // The model sees the literal text the person typed.
                    var content = entry.Kind == ConversationEntryKind.UserMessage
                        ? ConversationLogDisplayProjection.UserMessageAsTyped(entry)
                        : entry.Content;
                    // Blank messages are dropped without flushing, so the tool work around them
                    // stays one unit.
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        Settle();
                        candidates.Add((new AgentConversationMessage { Role = entry.Role, Content = content }, null));
                    }
                    break;

                default:
                    if (includeToolWork && ConversationToolWork.DescribeOutcome(entry) is { } outcome)
                    {
                        work.Add(outcome);
                    }
                    break;
            }
        }
        Settle();

        var selected = new List<(AgentConversationMessage Message, IReadOnlyList<ConversationToolWork.WorkItem>? Work)>();
        // Example: a budget of 1000 with a 300-token prefix leaves 700. A prefix larger than the
        // budget leaves 0.
        var remainingBudget = Math.Max(0, tokenBudget - promptTokens);
        for (var index = candidates.Count - 1; index >= 0; index--)
        {
            var tokens = TokenEstimator.Estimate(candidates[index].Message.Content, ContentKind.English);
            if (tokens > remainingBudget)
            {
                // Stop at the first over-budget message rather than skipping past it; an
                // over-budget tool unit is skipped.
                if (candidates[index].Work is null)
                {
                    // Example: with 600 left and candidates costing 100, 400 and 300 from oldest
                    // to newest, 300 is taken and 400 stops the walk. The oldest 100 is then
                    // dropped even though it would fit.
                    break;
                }
                continue;
            }
            // selected stays newest-first until the reverse below.
            selected.Add(candidates[index]);
            remainingBudget -= tokens;
        }

        // Retained tool units get their full bodies back while the budget allows.
        foreach (var unit in selected)
        {
            if (unit.Work is not { } settled)
            {
                continue;
            }

            // Units are visited newest first, so newer tool work gets its bodies before older
            // work.
            var withBodies = ConversationToolWork.Join(settled);
            // Only the extra cost beyond the compact text is charged, because the compact text was
            // already paid for during selection.
            var bodyTokens = TokenEstimator.Estimate(withBodies, ContentKind.English) - TokenEstimator.Estimate(unit.Message.Content, ContentKind.English);
            if (bodyTokens > remainingBudget)
            {
                // The first expansion that does not fit ends the pass, and older units stay
                // compact even if their expansion would be smaller.
                break;
            }

            unit.Message.Content = withBodies;
            remainingBudget -= bodyTokens;
        }

        // Restores chronological order before the messages are appended after the prefix.
        selected.Reverse();
        promptMessages.AddRange(selected.Select(candidate => candidate.Message));
        // The last id comes from all entries read, including ones covered by the summary or
        // dropped for budget.
        return new AssembledConversationContext(promptMessages, summary?.Content, pinnedItems, entries[entries.Count - 1].EntryId);
    }

    /// <summary>
    /// Pages forward by using the id of each page's last entry as the cursor for the next read. It
    /// stops on an empty page or a short page.
    /// </summary>
    private IReadOnlyList<ConversationEntry> ReadAll(string conversationKey)
    {
        var entries = new List<ConversationEntry>();
        var afterEntryId = 0L;
        while (true)
        {
            var page = conversationLog.Read(conversationKey, afterEntryId, ReadPageSize);
            if (page.Count == 0)
            {
                return entries;
            }

            entries.AddRange(page);
            afterEntryId = page[page.Count - 1].EntryId;
            if (page.Count < ReadPageSize)
            {
                return entries;
            }
        }
    }

    private static long? ReadCoveredThroughEntryId(System.Text.Json.JsonElement? payload)
    {
        // A non-object payload, a missing property, a non-number or a value outside Int64 gives
        // null, and the caller then falls back to the summary's EntryId.
        if (payload is not { ValueKind: System.Text.Json.JsonValueKind.Object } element ||
            !element.TryGetProperty("coveredThroughEntryId", out var value) ||
            value.ValueKind != System.Text.Json.JsonValueKind.Number ||
            !value.TryGetInt64(out var coveredThroughEntryId))
        {
            return null;
        }

        // Negative values clamp to 0, so no entries are skipped.
        return Math.Max(0, coveredThroughEntryId);
    }

    private static IReadOnlyList<string> ReadPinnedItems(System.Text.Json.JsonElement? payload)
    {
        if (payload is not { ValueKind: System.Text.Json.JsonValueKind.Object } element)
        {
            return [];
        }
        // When "pinnedItems" is present it wins, even if it is not an array, in which case the
        // result is empty and "pinned" is not consulted.
        if (element.TryGetProperty("pinnedItems", out var pinnedItems))
        {
            return ReadTextArray(pinnedItems);
        }
        return element.TryGetProperty("pinned", out var pinned)
            ? ReadTextArray(pinned)
            : [];
    }

    private static IReadOnlyList<string> ReadTextArray(System.Text.Json.JsonElement array)
    {
        if (array.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return [];
        }

        var values = new List<string>();
        foreach (var element in array.EnumerateArray())
        {
            // An element counts if it is a string or an object with a string "text". All other
            // elements and blank strings are skipped.
            var value = element.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => element.GetString(),
                System.Text.Json.JsonValueKind.Object when
                    element.TryGetProperty("text", out var text) &&
                    text.ValueKind == System.Text.Json.JsonValueKind.String => text.GetString(),
                _ => null,
            };
            if (!string.IsNullOrWhiteSpace(value))
            {
                values.Add(value);
            }
        }
        return values;
    }
}
