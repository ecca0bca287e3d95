/*
 * Drives CodeReviewService with a canned model reply to check how the reply is parsed, ordered and
 * folded into the risk level, and that a blank diff skips the model entirely. Reply acts as both
 * the factory and the provider and records the last request, so the test can inspect the prompt
 * that was sent.
 */
using System.Text.Json;
using GarneTo.Api.Core.Agent.Review;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;
using Xunit;

namespace GarneToApi.Tests.Verification;

public class CodeReviewServiceTests
{
    // The model's reply for the review call; the factory hands this one provider out.
    private sealed class Reply(string text) : ILLMProvider, ILLMProviderFactory
    {
        /// <summary>
        /// Stays null until ExecuteAsync runs; the blank-diff check relies on this to show the
        /// model was never called.
        /// </summary>
        public LlmExecutionRequest? Asked;

        public ILLMProvider Create(bool useLocal) => this;

        public Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
        {
            Asked = request;
            // Answers with text only and a default payload, so any JSON the service uses has to be
            // found inside plain text.
            return Task.FromResult(LlmProviderResponse.Empty with { Payload = default, TextContent = text });
        }

        public IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// The change drops reduce's 0 seed; the review reply below reports on that line.
    /// </summary>
    private const string Diff = "diff --git a/src/pay.ts b/src/pay.ts\n--- a/src/pay.ts\n+++ b/src/pay.ts\n@@ -1,3 +1,3 @@\n export function total(items) {\n-  return items.reduce((a, i) => a + i.price, 0);\n+  return items.reduce((a, i) => a + i.price);\n }\n";

    [Fact]
    public async Task Findings_on_a_small_diff_come_most_severe_first_and_raise_the_declared_risk()
    {
        // The reply has prose before the JSON and a declared risk of "low". It has three findings:
        // a low style note, a high correctness issue, and a medium one with no message or
        // category.
        var model = new Reply("""
            Here is the review: {"riskLevel":"low","summary":"The reduce lost its seed.","findings":[
              {"file":"src/pay.ts","line":2,"severity":"low","category":"Style","message":"Name the accumulator."},
              {"file":"src/pay.ts","line":2,"severity":"high","category":"correctness","message":"Without a seed an empty cart throws."},
              {"file":"src/pay.ts","severity":"medium"}]}
            """);

        var result = await new CodeReviewService(model).ReviewAsync(Diff, ["src/pay.ts"]);

        Assert.True(result.Completed);
        // The declared "low" is raised to "high" to match the most severe finding.
        Assert.Equal("high", result.Review.RiskLevel);
        // Sorted most severe first. The medium finding without a message is dropped, leaving high
        // then low.
        Assert.Equal(["high", "low"], result.Review.Findings.Select(finding => finding.Severity));
        // The category "Style" is lower-cased to "style", and the file and line are kept.
        Assert.Equal(("src/pay.ts", 2, "style"), (result.Review.Findings[1].File, result.Review.Findings[1].Line, result.Review.Findings[1].Category));
        // The second message of the prompt carries the diff text, including its added line.
        Assert.Contains("+  return items.reduce((a, i) => a + i.price);", (string)model.Asked!.Messages[1].Content);
    }

    [Fact]
    public async Task A_reply_without_readable_findings_is_not_completed_and_an_empty_diff_asks_no_model()
    {
        // The only finding has a severity but no file or message, so nothing readable remains.
        var unreadable = await new CodeReviewService(new Reply("""{"riskLevel":"low","findings":[{"severity":"high"}]}""")).ReviewAsync(Diff, ["src/pay.ts"]);
        var silent = new Reply("{}");
        // A whitespace-only diff counts as empty and completes without asking the model.
        var empty = await new CodeReviewService(silent).ReviewAsync("  ", []);

        Assert.False(unreadable.Completed);
        // The report for an incomplete review leaves out any risk wording.
        Assert.DoesNotContain("risk", CodeReviewService.FormatReport(unreadable));
        Assert.True(empty.Completed);
        Assert.Null(silent.Asked);
    }
}
