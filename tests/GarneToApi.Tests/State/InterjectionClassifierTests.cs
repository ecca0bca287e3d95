/*
 * Checks how InterjectionClassifier turns a model reply into an interjection decision. Replies
 * acts as both the provider factory and the provider: it records each request and answers from a
 * scripted list. The tests cover a read-only next task with its placement and paths, and the
 * normalising of kind and confidence. They also cover replies that match no known shape and a
 * failed model call; these come out as IntentClassificationUnavailableException, not as a guessed
 * kind.
 */
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Interjection;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GarneToApi.Tests.State;

public class InterjectionClassifierTests
{
    private sealed class Replies(params Func<LlmExecutionRequest, LlmProviderResponse>[] replies) : ILLMProviderFactory, ILLMProvider
    {
        /// <summary>
        /// Index of the next scripted reply; once it passes the end of the list, the last reply
        /// repeats.
        /// </summary>
        private int _next;
        public List<LlmExecutionRequest> Requests { get; } = new();
        public ILLMProvider Create(bool useLocal) => this;
        public Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
        {
            Requests.Add(request);
            // Math.Min clamps the index, so with one reply every call gets that reply; with three
            // replies, a fourth call reuses the third.
            return Task.FromResult(replies[Math.Min(_next++, replies.Length - 1)](request));
        }
        public IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    private static InterjectionClassifier Classifier(Replies replies) => new(replies, NullLogger<InterjectionClassifier>.Instance);

    /// <summary>
    /// Only the text content matters to these tests; every token count is zero.
    /// </summary>
    private static LlmProviderResponse Text(string text) => new(default, text, 0, 0, 0, "text");

    [Fact]
    public async Task A_new_read_only_task_is_queued_with_its_placement_and_paths()
    {
        var replies = new Replies(_ => Text("""{"kind":"nextTask","confidence":0.9,"acknowledgement":"Queued.","placement":"first","readOnlyPaths":["src/a.cs"]}"""));
        // Waiting tasks are passed to the classifier so that the model can refer to them by id.
        var waiting = new[] { new QueuedTask("q-1", "fix the build", "queued", DateTimeOffset.UtcNow) };

        var result = await Classifier(replies).ClassifyAsync("also explain a.cs", "add login", waiting);

        Assert.Equal(InterjectionKind.NextTask, result.Kind);
        Assert.Equal("first", result.Placement);
        Assert.Equal(["src/a.cs"], result.ReadOnlyAccess!.Paths.ToArray());
        // The second message of the prompt carries the waiting task's id, "q-1".
        Assert.Contains("q-1", (string)replies.Requests[0].Messages[1].Content);
    }

    [Fact]
    public async Task Steering_and_stopping_carry_no_read_only_access()
    {
        // The reply has an upper-case kind, a confidence above 1, and paths attached to a stop.
        var replies = new Replies(_ => Text("""{"kind":"STOP","confidence":2,"readOnlyPaths":["x"]}"""));

        var result = await Classifier(replies).ClassifyAsync("stop now", "add login");

        Assert.Equal(InterjectionKind.Stop, result.Kind);
        // Confidence 2 is clamped to 1, and the paths are dropped because a stop gets no read-only
        // access.
        Assert.Equal(1, result.Confidence);
        Assert.Null(result.ReadOnlyAccess);
    }

    [Theory]
    [InlineData("not json at all")]
    [InlineData("""{"kind":"dance"}""")]
    [InlineData("""{"kind":"reorder","targetId":"q-1; rm -rf /"}""")]
    public async Task An_unreadable_reply_is_reported_unavailable_never_guessed(string reply)
    {
        var classifier = Classifier(new Replies(_ => Text(reply)));

        await Assert.ThrowsAsync<IntentClassificationUnavailableException>(() => classifier.ClassifyAsync("hm", "add login"));
    }

    [Fact]
    public async Task A_failed_model_call_is_reported_unavailable()
    {
        var classifier = Classifier(new Replies(_ => throw new HttpRequestException("offline")));

        var error = await Assert.ThrowsAsync<IntentClassificationUnavailableException>(() => classifier.ClassifyAsync("hm", "add login"));
        // The exception's Reason carries the message of the failed call.
        Assert.Equal("offline", error.Reason);
    }
}
