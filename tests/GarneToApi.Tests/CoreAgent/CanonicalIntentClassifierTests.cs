using System.Text.Json;
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GarneToApi.Tests.CoreAgent;

public class CanonicalIntentClassifierTests
{
    /// <summary>
    /// The fake is both factory and provider, so every model call lands in Calls. A null reply
    /// makes any call throw, which proves the model was skipped.
    /// </summary>
    private sealed class ReplyingProvider(string? reply) : ILLMProvider, ILLMProviderFactory
    {
        public int Calls { get; private set; }

        public ILLMProvider Create(bool useLocal) => this;

        public Task<LlmProviderResponse> ExecuteAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
        {
            Calls++;
            if (reply is null) throw new InvalidOperationException("the model was not expected to be asked");
            return Task.FromResult(new LlmProviderResponse(JsonDocument.Parse(reply).RootElement.Clone(), reply, 10, 8, 2, "complete"));
        }

        public IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(LlmExecutionRequest request, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }

    private static async Task<(string Kind, double Confidence, int Calls)> Classify(string prompt, string? reply, TaskType? taskType = null, string? workspaceRoot = null)
    {
        var provider = new ReplyingProvider(reply);
        var classifier = new CanonicalIntentClassifier(provider, NullLogger<CanonicalIntentClassifier>.Instance);
        var request = new AgentRequest { Input = prompt, Context = { WorkspaceRoot = workspaceRoot } };
        var summary = await classifier.ClassifyAsync(request, new AgentIntent { Objective = prompt, OriginalInput = prompt }, taskType);
        return (summary.Kind, summary.Confidence, provider.Calls);
    }

    [Fact]
    public async Task The_model_names_the_intent_and_its_confidence_is_clamped()
    {
        // The confidence of 1.4 is clamped to 1.0, and exactly one model call is made.
        var result = await Classify("build the app and run the tests", """{"intent":"RunCommand","confidence":1.4}""");

        Assert.Equal(("RunCommand", 1.0, 1), result);
    }

    [Fact]
    public async Task An_empty_prompt_and_an_explicit_plan_are_settled_without_the_model()
    {
        // A blank prompt gives RepoAnalysis at 0.5, and an explicit Plan task gives RepoPlan at
        // 0.95, both with zero model calls.
        Assert.Equal(("RepoAnalysis", 0.5, 0), await Classify("  ", reply: null));
        Assert.Equal(("RepoPlan", 0.95, 0), await Classify("plan the refactor", reply: null, TaskType.Plan));
    }

    [Fact]
    public async Task An_edit_task_on_a_project_with_source_is_a_repository_modification()
    {
        // A workspace holding a .cs file lets a Modify task settle as RepoModify at 0.93 without
        // the model.
        var root = Directory.CreateTempSubdirectory("core-intent-").FullName;
        File.WriteAllText(Path.Combine(root, "Program.cs"), "class P {}");

        Assert.Equal(("RepoModify", 0.93, 0), await Classify("rename the class", reply: null, TaskType.Modify, root));
    }

    /// <summary>
    /// An unknown intent name, an extra property, or a missing intent must throw instead of falling
    /// back to a default kind.
    /// </summary>
    [Theory]
    [InlineData("""{"intent":"DeleteEverything"}""")]
    [InlineData("""{"intent":"RepoModify","regression":"yes"}""")]
    [InlineData("""{"answer":"no intent here"}""")]
    public async Task A_reply_that_is_no_classification_is_an_error_not_a_fallback(string reply)
    {
        await Assert.ThrowsAsync<IntentClassificationUnavailableException>(() => Classify("fix the login bug", reply));
    }
}
