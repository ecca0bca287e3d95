/*
 * Exercises SqliteConversationLog against a fresh temporary database file per test. The first test
 * checks that entries are numbered per conversation key and that a repeated idempotency key
 * returns the stored entry instead of adding one. It also checks that data survives a new log
 * instance on the same file, and covers reading after an id, the latest summary, case-insensitive
 * search and listing metadata. The second test checks that a move only succeeds onto an unused
 * key, and it covers single and bulk deletion.
 */
using Xunit;
using GarneTo.Api.Core.Agent.Persistence;
using GarneTo.Api.Infrastructure.Persistence;

namespace GarneToApi.Tests.Infrastructure;

public sealed class SqliteStoreTests
{
    /// <summary>
    /// Each call names a new file under the temp path, so tests share no data; Pooling=False keeps
    /// connections out of a pool, so a second instance opens the file afresh.
    /// </summary>
    private static string Database() => $"Data Source={Path.Combine(Path.GetTempPath(), $"store-{Guid.NewGuid():n}.db")};Pooling=False";

    [Fact]
    public void Conversation_log_numbers_entries_per_conversation_and_keeps_them_across_instances()
    {
        var connection = Database();
        var log = new SqliteConversationLog(connection);

        var first = log.Append(new ConversationEntryDraft("c1", ConversationEntryKind.UserMessage, "user", "Fix the login bug", SessionId: "s1", WorkspaceRoot: "/w", Title: "Login"));
        // With "k" used for the first time this is stored as entry 2; the next line reuses "k", so
        // "again" is not stored, and the summary becomes entry 3.
        var repeat = log.Append(new ConversationEntryDraft("c1", ConversationEntryKind.UserMessage, "user", "ignored", IdempotencyKey: "k"));
        log.Append(new ConversationEntryDraft("c1", ConversationEntryKind.UserMessage, "user", "again", IdempotencyKey: "k"));
        log.Append(new ConversationEntryDraft("c1", ConversationEntryKind.Summary, "system", "Summary of login work"));
        // Numbering restarts for c2, which gets entry 1 regardless of c1's three entries.
        log.Append(new ConversationEntryDraft("c2", ConversationEntryKind.UserMessage, "user", "Other"));
        var reopened = new SqliteConversationLog(connection);

        Assert.Equal((1, 2), (first.EntryId, repeat.EntryId));
        Assert.Equal([2L, 3L], reopened.Read("c1", afterEntryId: 1).Select(entry => entry.EntryId));
        Assert.Equal(1, Assert.Single(reopened.Read("c2")).EntryId);
        Assert.Equal("Summary of login work", reopened.LatestSummary("c1")!.Content);
        // "LOGIN" matches entry 1 ("Fix the login bug") and entry 3 ("Summary of login work")
        // regardless of case; entry 2 ("ignored") does not match, and the newest comes first.
        Assert.Equal([3L, 1L], reopened.Search("c1", "LOGIN").Select(entry => entry.EntryId));
        var listing = reopened.List().Single(item => item.ConversationKey == "c1");
        // Session, root and title come from the first entry, and a count of 3 confirms the
        // duplicate "k" append added nothing.
        Assert.Equal(("s1", "/w", "Login", 3), (listing.SessionId, listing.WorkspaceRoot, listing.Title, listing.EntryCount));
    }

    [Fact]
    public void Conversation_log_moves_only_onto_a_free_key_and_deletes()
    {
        var log = new SqliteConversationLog(Database());
        log.Append(new ConversationEntryDraft("from", ConversationEntryKind.UserMessage, "user", "a"));
        log.Append(new ConversationEntryDraft("taken", ConversationEntryKind.UserMessage, "user", "b"));

        // "taken" already holds entries, so the move is refused and "from" keeps its entry.
        Assert.False(log.Move("from", "taken", "/new"));
        Assert.True(log.Move("from", "to", "/new"));
        Assert.Empty(log.Read("from"));
        Assert.Equal("/new", log.List().Single(item => item.ConversationKey == "to").WorkspaceRoot);
        Assert.True(log.Delete("to"));
        // After "to" is deleted only "taken" remains, so DeleteAll reports one conversation
        // removed.
        Assert.Equal(1, log.DeleteAll());
        Assert.Empty(log.List());
    }
}
