/*
 * Asks a language model whether a set of edits carries out one planned step, answering true or
 * false, or null when no answer is available. CarriesOutAsync takes a provider factory from a
 * fresh service scope and passes the non-local provider to JudgeWithAsync. It then logs the
 * verdict and turns any failure other than cancellation into null. JudgeWithAsync sends a fixed
 * system prompt plus a message built by BuildUserMessage. It reads a boolean carriesOutTheStep
 * from the JSON reply.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Patching.Planning;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;


namespace GarneTo.Api.Core.Agent.Patching.Engine.Batching;


/// <summary>
/// Asks, from the edit rather than its name, whether the edit carries out the step that was planned.
/// </summary>
public sealed class LlmEditCoverageJudge : IEditCoverageJudge
{
    /// <summary>
    /// Services are resolved per call from a new scope, so each judgement gets its own provider
    /// factory instance from the container.
    /// </summary>
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogger<LlmEditCoverageJudge>? logger;

    public LlmEditCoverageJudge(IServiceScopeFactory scopeFactory, ILogger<LlmEditCoverageJudge>? logger = null)
    {
        this.scopeFactory = scopeFactory;
        this.logger = logger;
    }

    /// <summary>
    /// Null means no verdict: no factory is registered, the reply is unusable, or the call failed.
    /// </summary>
    public async Task<bool?> CarriesOutAsync(ChangePlanOperation step, IReadOnlyList<ModifyEdit> edits, CancellationToken cancellationToken)
    {
        try
        {
            using IServiceScope scope = scopeFactory.CreateScope();
            // GetService rather than GetRequiredService, so an unregistered factory yields null
            // instead of an exception.
            ILLMProviderFactory? providerFactory = scope.ServiceProvider.GetService<ILLMProviderFactory>();
            if (providerFactory is null)
            {
                return null;
            }

            // The judgement runs on the configured provider, not the local one.
            bool? verdict = await JudgeWithAsync(step, edits, providerFactory.Create(useLocal: false), cancellationToken)
                .ConfigureAwait(false);

            logger?.LogInformation(
                "Edit coverage judged. operationId={OperationId} carriesOut={Verdict}",
                step.Id,
                verdict);

            return verdict;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and propagates to the caller; every other
            // exception, including provider failures, ends as null.
            logger?.LogWarning(exception, "Could not judge whether the edits carry out the step; the name check stands.");
            return null;
        }
    }

    /// <summary>Separated from the scope and the provider factory so it can be pinned by a test.</summary>
    internal static async Task<bool?> JudgeWithAsync(
        ChangePlanOperation step,
        IReadOnlyList<ModifyEdit> edits,
        ILLMProvider provider,
        CancellationToken cancellationToken)
    {
        try
        {
            // A 300-token cap and no thinking match the short reply the prompt asks for: one
            // boolean and one sentence.
            LlmProviderResponse response = await provider.ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                PromptType = PromptType.ExecutionPrompt,
                TemplateId = "judge.edit-coverage.v1",
                Profile = LlmExecutionProfile.Structured,
                ResponseFormat = LlmResponseFormat.JsonObject,
                ThinkingLevel = ThinkingLevel.None,
                MaxCompletionTokens = 300,
                Messages = new[]
                {
                    new PromptMessage { Role = "system", Content = SystemPrompt },
                    new PromptMessage { Role = "user", Content = BuildUserMessage(step, edits) }
                }
            }, cancellationToken).ConfigureAwait(false);

            // The parsed payload is used when the provider returned a JSON object; otherwise the
            // raw text is parsed here.
            string text = response.Payload.ValueKind == JsonValueKind.Object
                ? response.Payload.GetRawText()
                : response.TextContent;

            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            using JsonDocument verdict = JsonDocument.Parse(text);
            // Only a real JSON boolean counts. A missing property, a string such as "true", or a
            // non-object root all give null.
            return verdict.RootElement.ValueKind == JsonValueKind.Object
                   && verdict.RootElement.TryGetProperty("carriesOutTheStep", out JsonElement value)
                   && value.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? value.GetBoolean()
                : null;
        }
        catch (JsonException)
        {
            // Text that is not valid JSON gives null; other exceptions from the provider propagate
            // to CarriesOutAsync.
            return null;
        }
    }

    /// <summary>
    /// Each rendered edit is cut to this length on its own, so the whole message still grows with
    /// the number of edits.
    /// </summary>
    private const int MaxEditCharacters = 6_000;

    private const string SystemPrompt = """
        A change is being made in planned steps. You are shown ONE step and the edits written for it. Decide one thing:
        do these edits carry out what this step describes? Judge by what the step says to achieve and what the edits
        change, not by whether a method or symbol name in the step appears in the edits - the plan can name the wrong
        method while describing the right code.

        Reply with JSON only: {"carriesOutTheStep": true|false, "why": "one sentence"}
        """;

    /// <summary>
    /// Layout example: "The step (ModifyLogic in src/A.cs, planned as method Foo):", then the
    /// description. After that, each edit follows as a path header with its search and replace
    /// text. A cut edit is sliced with no marker, so it may end mid-line.
    /// </summary>
    internal static string BuildUserMessage(ChangePlanOperation step, IReadOnlyList<ModifyEdit> edits)
    {
        StringBuilder message = new();
        message.Append("The step (").Append(step.Type).Append(" in ").Append(step.TargetPath);
        if (!string.IsNullOrWhiteSpace(step.TargetSymbol))
        {
            message.Append(", planned as method ").Append(step.TargetSymbol);
        }
        message.Append("):\n").Append(step.Description).Append("\n\nThe edits:\n");

        foreach (ModifyEdit edit in edits)
        {
            string rendered = $"--- {edit.TargetPath} ---\nreplace:\n{edit.Search}\nwith:\n{edit.Replace}\n";
            message.Append(rendered.Length > MaxEditCharacters ? rendered[..MaxEditCharacters] : rendered);
        }

        return message.ToString();
    }
}
