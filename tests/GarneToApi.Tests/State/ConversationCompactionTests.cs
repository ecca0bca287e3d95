/*
 * Tests conversation compaction and rollover against a SQLite conversation log in a temp folder.
 * Talk appends user and assistant turns, and the compactor sends all but the newest messages to a
 * scripted summarizer. It then appends a summary entry, which the context assembler serves
 * together with the newest raw messages. The other tests cover a second compaction, compaction
 * with nothing new, summarizer failures, and rolling a conversation over into a new linked one
 * that carries session memory.
 */
using System.Text.Json;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Compression;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Persistence;
using GarneTo.Api.Core.Agent.Session;
using GarneTo.Api.Infrastructure.Persistence;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.State;

public class ConversationCompactionTests : IDisposable
{
    /// <summary>
    /// One goal citing entry 1 and one pinned note citing entry 2, used as the reply of each
    /// working summarizer.
    /// </summary>
    private const string Summary = """{"goals":[{"text":"ship login","cites":[1]}],"pinned":[{"text":"never reset my repo","cites":[2]}]}""";
    private readonly string _root = Directory.CreateTempSubdirectory("garneto-conversation-").FullName;
    private readonly SqliteConversationLog _log;

    public ConversationCompactionTests()
    {
        // Pooling=False lets SQLite close the database file, so Dispose can delete the folder.
        _log = new SqliteConversationLog($"Data Source={Path.Combine(_root, "log.db")};Pooling=False");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Records every request and answers through the callback, which may throw to act as a failed
    /// model.
    /// </summary>
    private sealed class Summarizer(Func<ConversationSummaryRequest, string> reply) : IConversationSummarizer
    {
        public List<ConversationSummaryRequest> Requests { get; } = new();
        public Task<string> SummarizeAsync(ConversationSummaryRequest request, CancellationToken cancellationToken = default)
        {
            Requests.Add(request);
            return Task.FromResult(reply(request));
        }
    }

    /// <summary>
    /// In-memory session store keyed by SessionId.
    /// </summary>
    private sealed class Sessions : ISessionContextStore
    {
        public Dictionary<string, SessionContextRecord> Records { get; } = new();
        public Task SaveAsync(SessionContextRecord record, CancellationToken cancellationToken = default) { Records[record.SessionId] = record; return Task.CompletedTask; }
        public Task<SessionContextRecord?> LoadAsync(string scopedSessionId, CancellationToken cancellationToken = default) => Task.FromResult(Records.GetValueOrDefault(scopedSessionId));
        public Task DeleteAsync(string scopedSessionId, CancellationToken cancellationToken = default) { Records.Remove(scopedSessionId); return Task.CompletedTask; }
        public Task<IReadOnlyList<string>> ListSessionIdsAsync(CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<string>>(Records.Keys.ToArray());
    }

    /// <summary>
    /// Each turn adds two entries, so 10 turns make 20.
    /// </summary>
    private void Talk(string key, int turns)
    {
        for (var i = 1; i <= turns; i++)
        {
            _log.Append(new ConversationEntryDraft(key, ConversationEntryKind.UserMessage, "user", $"question {i}"));
            _log.Append(new ConversationEntryDraft(key, ConversationEntryKind.AssistantMessage, "assistant", $"answer {i}"));
        }
    }

    /// <summary>
    /// keep sets RecentMessagesToPreserve, 4 unless given.
    /// </summary>
    private ConversationCompactor Compactor(IConversationSummarizer summarizer, int keep = 4) =>
        new(_log, summarizer, Options.Create(new ConversationContextOptions { RecentMessagesToPreserve = keep }));

    [Fact]
    public async Task Compaction_appends_a_cited_summary_and_keeps_the_newest_messages_raw()
    {
        Talk("c1", 10);
        var summarizer = new Summarizer(_ => Summary);

        var result = await Compactor(summarizer).CompactAsync("c1");

        Assert.True(result.Compacted);
        // 20 entries minus the 4 kept raw leaves 16 sent to the summarizer.
        Assert.Equal(16, summarizer.Requests[0].Entries.Count);
        // The 100,000-token budget is large enough that nothing is left out.
        var context = new ConversationContextAssembler(_log).Assemble("c1", 100_000);
        // The pinned note comes first; the first two messages precede the four kept raw.
        Assert.Equal("never reset my repo", context.Messages[0].Content);
        // Citations are rendered after the goal text, as "(entries 1)".
        Assert.Contains("ship login (entries 1)", context.Summary);
        Assert.Equal(new[] { "question 9", "answer 9", "question 10", "answer 10" }, context.Messages.Skip(2).Select(m => m.Content));
        // The summary entry's payload records the same coveredThroughEntryId as the result.
        Assert.Equal(result.CoveredThroughEntryId, _log.LatestSummary("c1")!.Payload!.Value.GetProperty("coveredThroughEntryId").GetInt64());
    }

    [Fact]
    public async Task A_second_compaction_extends_the_previous_summary_and_nothing_new_means_nothing_to_do()
    {
        // 4 turns make 8 entries; 4 are kept raw and 4 summarized.
        Talk("c2", 4);
        var summarizer = new Summarizer(_ => Summary);
        var compactor = Compactor(summarizer);
        await compactor.CompactAsync("c2");

        // With no new entries the result equals a bare ConversationCompactionResult(false).
        Assert.Equal(new ConversationCompactionResult(false), await compactor.CompactAsync("c2"));

        // 3 more turns add 6 entries, enough for another compaction.
        Talk("c2", 3);
        Assert.True((await compactor.CompactAsync("c2")).Compacted);
        // The second request carries the previous summary and does not resend the summary entry
        // itself.
        Assert.NotNull(summarizer.Requests[^1].PreviousSummary);
        Assert.DoesNotContain(summarizer.Requests[^1].Entries, entry => entry.Kind == ConversationEntryKind.Summary);
    }

    [Fact]
    public async Task A_failed_or_unreadable_summary_compacts_nothing_and_says_why()
    {
        Talk("c3", 6);

        // A reply that is not JSON fails with a reason, and a thrown exception's message becomes
        // the reason.
        var unreadable = await Compactor(new Summarizer(_ => "not json")).CompactAsync("c3");
        var failed = await Compactor(new Summarizer(_ => throw new InvalidOperationException("model down"))).CompactAsync("c3");

        Assert.False(unreadable.Compacted);
        Assert.False(string.IsNullOrWhiteSpace(unreadable.FailureReason));
        Assert.Equal("model down", failed.FailureReason);
        // Neither failed attempt writes a summary.
        Assert.Null(_log.LatestSummary("c3"));
    }

    [Fact]
    public async Task Rollover_starts_a_linked_conversation_that_opens_with_the_carried_memory()
    {
        Talk("s1", 3);
        var sessions = new Sessions();
        // The parent session holds an objective and one remaining issue for the rollover to carry.
        await sessions.SaveAsync(new SessionContextRecord { SessionId = "s1", ActiveObjective = "add login", RemainingIssueSummary = ["wire the form"] });
        var service = new ConversationContextService(
            Options.Create(new ConversationContextOptions()), sessions, new SessionContextKeyResolver(), NullCompressionArchiveStore.Instance,
            NullLogger<ConversationContextService>.Instance, _log, new ConversationContextAssembler(_log));

        var rollover = await service.RolloverAsync("s1", null, "s2");

        Assert.Equal("s2", rollover!.NewConversationId);
        // The sessions are linked both ways, and the objective is copied to the child.
        Assert.Equal("s2", sessions.Records["s1"].ChildConversationId);
        Assert.Equal("s1", sessions.Records["s2"].ParentConversationId);
        Assert.Equal("add login", sessions.Records["s2"].ActiveObjective);
        // The new conversation opens with exactly one Summary entry holding the memory text,
        // including the remaining issue.
        var opening = _log.Read("s2").Single();
        Assert.Equal(ConversationEntryKind.Summary, opening.Kind);
        Assert.StartsWith(ConversationContextService.MemoryPrefix, opening.Content);
        Assert.Contains("wire the form", opening.Content);
    }
}
