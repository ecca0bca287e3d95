using System.Text.Json;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Persistence;
using GarneTo.Api.Infrastructure.Persistence;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.State;

public class ConversationCompactionTests : IDisposable
{
    private const string Summary = """{"goals":[{"text":"ship login","cites":[1]}],"pinned":[{"text":"never reset my repo","cites":[2]}]}""";
    private readonly string _root = Directory.CreateTempSubdirectory("garneto-conversation-").FullName;
    private readonly SqliteConversationLog _log;

    public ConversationCompactionTests()
    {
        _log = new SqliteConversationLog($"Data Source={Path.Combine(_root, "log.db")};Pooling=False");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private sealed class Summarizer(Func<ConversationSummaryRequest, string> reply) : IConversationSummarizer
    {
        public List<ConversationSummaryRequest> Requests { get; } = new();
        public Task<string> SummarizeAsync(ConversationSummaryRequest request, CancellationToken cancellationToken = default)
        {
            Requests.Add(request);
            return Task.FromResult(reply(request));
        }
    }

    private void Talk(string key, int turns)
    {
        for (var i = 1; i <= turns; i++)
        {
            _log.Append(new ConversationEntryDraft(key, ConversationEntryKind.UserMessage, "user", $"question {i}"));
            _log.Append(new ConversationEntryDraft(key, ConversationEntryKind.AssistantMessage, "assistant", $"answer {i}"));
        }
    }

    private ConversationCompactor Compactor(IConversationSummarizer summarizer, int keep = 4) =>
        new(_log, summarizer, Options.Create(new ConversationContextOptions { RecentMessagesToPreserve = keep }));

    [Fact]
    public async Task Compaction_appends_a_cited_summary_and_keeps_the_newest_messages_raw()
    {
        Talk("c1", 10);
        var summarizer = new Summarizer(_ => Summary);

        var result = await Compactor(summarizer).CompactAsync("c1");

        Assert.True(result.Compacted);
        Assert.Equal(16, summarizer.Requests[0].Entries.Count);
        var context = new ConversationContextAssembler(_log).Assemble("c1", 100_000);
        Assert.Equal("never reset my repo", context.Messages[0].Content);
        Assert.Contains("ship login (entries 1)", context.Summary);
        Assert.Equal(new[] { "question 9", "answer 9", "question 10", "answer 10" }, context.Messages.Skip(2).Select(m => m.Content));
        Assert.Equal(result.CoveredThroughEntryId, _log.LatestSummary("c1")!.Payload!.Value.GetProperty("coveredThroughEntryId").GetInt64());
    }

    [Fact]
    public async Task A_second_compaction_extends_the_previous_summary_and_nothing_new_means_nothing_to_do()
    {
        Talk("c2", 4);
        var summarizer = new Summarizer(_ => Summary);
        var compactor = Compactor(summarizer);
        await compactor.CompactAsync("c2");

        Assert.Equal(new ConversationCompactionResult(false), await compactor.CompactAsync("c2"));

        Talk("c2", 3);
        Assert.True((await compactor.CompactAsync("c2")).Compacted);
        Assert.NotNull(summarizer.Requests[^1].PreviousSummary);
        Assert.DoesNotContain(summarizer.Requests[^1].Entries, entry => entry.Kind == ConversationEntryKind.Summary);
    }

    [Fact]
    public async Task A_failed_or_unreadable_summary_compacts_nothing_and_says_why()
    {
        Talk("c3", 6);

        var unreadable = await Compactor(new Summarizer(_ => "not json")).CompactAsync("c3");
        var failed = await Compactor(new Summarizer(_ => throw new InvalidOperationException("model down"))).CompactAsync("c3");

        Assert.False(unreadable.Compacted);
        Assert.False(string.IsNullOrWhiteSpace(unreadable.FailureReason));
        Assert.Equal("model down", failed.FailureReason);
        Assert.Null(_log.LatestSummary("c3"));
    }
}
