/*
 * Defines the entry, draft and listing records and the contract for a log of conversation entries
 * grouped by conversation key, plus a no-op log. Callers hand in a draft whose timestamp, task id,
 * idempotency key and payload are optional, and get back a full entry carrying an entry id. Reads
 * page forward past an entry id, take an id range, or search within one conversation.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace GarneTo.Api.Core.Agent.Persistence
{
    public sealed record ConversationEntry(long EntryId, string ConversationKey, ConversationEntryKind Kind, string Role, string Content, string? TaskId, DateTimeOffset AtUtc, string? IdempotencyKey, JsonElement? Payload);
    public sealed record ConversationEntryDraft(string ConversationKey, ConversationEntryKind Kind, string Role, string Content, string? TaskId = null, DateTimeOffset? AtUtc = null, string? IdempotencyKey = null, JsonElement? Payload = null, string? SessionId = null, string? WorkspaceRoot = null, string? Title = null);
    public sealed record ConversationSummaryListing(string ConversationKey, string SessionId, string WorkspaceRoot, string Title, int EntryCount, DateTimeOffset UpdatedAtUtc);
    public sealed record ProjectConversationOwner(string WorkspaceRoot, string ProjectSlug, string StageKey);

    public interface IConversationLog
    {
        ConversationEntry Append(ConversationEntryDraft draft);
        IReadOnlyList<ConversationEntry> Read(string conversationKey, long afterEntryId = 0, int max = 500);
        IReadOnlyList<ConversationEntry> ReadRange(string conversationKey, long fromEntryId, long toEntryId);
        IReadOnlyList<ConversationEntry> Search(string conversationKey, string query, int max = 20);
        ConversationEntry? LatestSummary(string conversationKey);
        IReadOnlyList<ConversationSummaryListing> List(int max = 100);
        bool Delete(string conversationKey);
        int DeleteAll();
        // ── Project conversation helpers ──────────────────────────────────────────
        bool IsProjectConversation(string conversationKey) => false;
        /// <summary>
        /// Like IsProjectConversation, this default body answers false, so an implementer that does
        /// not override it refuses every move; NullConversationLog keeps both defaults.
        /// </summary>
        bool Move(string fromKey, string toKey, string workspaceRoot) => false;
    }

    public sealed class NullConversationLog : IConversationLog
    {
        /// <summary>
        /// The class holds no state, so one shared instance serves every caller.
        /// </summary>
        public static readonly NullConversationLog Instance = new();
        /// <summary>
        /// Echoes the draft back as an entry with id 0 and the current time when the draft has
        /// none, storing nothing. The payload is cloned so the entry stays usable after the draft's
        /// JSON document is disposed; SessionId, WorkspaceRoot and Title are dropped.
        /// </summary>
        public ConversationEntry Append(ConversationEntryDraft draft) => new(0, draft.ConversationKey, draft.Kind, draft.Role, draft.Content, draft.TaskId, draft.AtUtc ?? DateTimeOffset.UtcNow, draft.IdempotencyKey, draft.Payload?.Clone());
        /// <summary>
        /// Every read ignores its arguments and returns an empty array.
        /// </summary>
        public IReadOnlyList<ConversationEntry> Read(string conversationKey, long afterEntryId = 0, int max = 500) => Array.Empty<ConversationEntry>();
        public IReadOnlyList<ConversationEntry> ReadRange(string conversationKey, long fromEntryId, long toEntryId) => Array.Empty<ConversationEntry>();
        public IReadOnlyList<ConversationEntry> Search(string conversationKey, string query, int max = 20) => Array.Empty<ConversationEntry>();
        public ConversationEntry? LatestSummary(string conversationKey) => null;
        public IReadOnlyList<ConversationSummaryListing> List(int max = 100) => Array.Empty<ConversationSummaryListing>();
        /// <summary>
        /// Nothing is ever stored, so deletes report no match and a count of zero.
        /// </summary>
        public bool Delete(string conversationKey) => false;
        public int DeleteAll() => 0;
    }
}
