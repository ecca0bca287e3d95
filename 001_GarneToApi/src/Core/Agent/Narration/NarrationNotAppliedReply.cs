using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Narration;

/// <summary>
/// Writes the user-facing chat reply for a change that was not applied.
///
/// When the model call fails, null is returned and the caller shows its own
/// message, so the user is never left without an answer.
/// </summary>
public interface INotAppliedReply
{
    /// <summary>
    /// Returns the reply, or null when one could not be written. Null is not a
    /// failure - the caller is holding the same fact in prose it can show instead.
    /// </summary>
    Task<string?> WriteAsync(NotAppliedFacts facts, AgentRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// The facts a not-applied reply is written from. Only the places of the changes
/// are given to the summariser, not their code.
/// </summary>
/// <param name="Reason">Why the change was not applied, plain language, no jargon.</param>
/// <param name="WhatTheChangeDoes">The model's own explanation of the change, for context.</param>
/// <param name="Changes">The changes themselves, so the reply can point at them by place.</param>
public sealed record NotAppliedFacts(
    string Reason,
    string WhatTheChangeDoes,
    IReadOnlyList<UnappliedChange> Changes);

/// <summary>
/// Asks the model for a short reply about an unapplied change and returns null on any failure
/// except a credit cap or caller cancellation.
/// </summary>
public sealed class LlmNotAppliedReply : INotAppliedReply
{
    private readonly ILLMProviderFactory _providers;
    private readonly ILogger<LlmNotAppliedReply> _logger;

    private const string Prompt =
        """
        You worked on the user's request and proposed a change to their code, but it was NOT applied - their files are as
        they were. Write your reply to the user, 2 or 3 plain sentences:
        - say honestly that you could not apply the change, and why, in plain words (from the reason given - no internal
          jargon such as anchors, coverage or validators);
        - say in one sentence what the change does;
        - say that the exact changes they can make themselves follow below, file by file with line numbers.
        Do not include code or file contents - the changes are shown beside your reply. Apologise at most once.
        Reply with JSON only: {"reply": "..."}
        """;

    public LlmNotAppliedReply(ILLMProviderFactory providers, ILogger<LlmNotAppliedReply> logger)
    {
        _providers = providers;
        _logger = logger;
    }

    public async Task<string?> WriteAsync(NotAppliedFacts facts, AgentRequest request, CancellationToken cancellationToken)
    {
        // The original input is preferred; the working input is used only when the original is
        // blank.
        var evidence = new StringBuilder()
            .AppendLine("The user's request:")
            .AppendLine(string.IsNullOrWhiteSpace(request.OriginalInput) ? request.Input : request.OriginalInput)
            .AppendLine()
            .AppendLine("Why it was not applied:")
            .AppendLine(string.IsNullOrWhiteSpace(facts.Reason) ? "(no reason was recorded)" : facts.Reason)
            .AppendLine();

        if (!string.IsNullOrWhiteSpace(facts.WhatTheChangeDoes))
        {
            evidence.AppendLine("What the change does (your explanation when you proposed it):")
                .AppendLine(facts.WhatTheChangeDoes)
                .AppendLine();
        }

        evidence.AppendLine("The changes, shown beside your reply:");
        foreach (var change in facts.Changes)
        {
            // New files get no range; a missing end line collapses the range to the start line,
            // e.g. "File.cs:12-12".
            evidence.AppendLine(change.NewFile
                ? $"- {change.File} (new file)"
                : change.StartLine is { } start
                    ? $"- {change.File}:{start}-{change.EndLine ?? start}"
                    : $"- {change.File} (place not found in the file as it is now)");
        }

        try
        {
            var response = await _providers.Create(request.UseLocal).ExecuteAsync(
                new LlmExecutionRequest
                {
                    TaskType = TaskType.Generate,
                    PromptType = PromptType.ExecutionPrompt,
                    TemplateId = "narration.not_applied.reply.v1",
                    Profile = LlmExecutionProfile.Structured,
                    ResponseFormat = LlmResponseFormat.JsonObject,
                    ThinkingLevel = ThinkingLevel.None,
                    MaxCompletionTokens = 600,
                    Messages =
                    [
                        new PromptMessage { Role = "system", Content = Prompt },
                        new PromptMessage { Role = "user", Content = evidence.ToString() }
                    ]
                }, cancellationToken).ConfigureAwait(false);

            // Payload is used when the provider returned a parsed JSON object, otherwise the raw
            // text; blank text is parsed as "{}" so it yields null rather than throwing.
            var raw = response.Payload.ValueKind is JsonValueKind.Object
                ? response.Payload.GetRawText()
                : response.TextContent;

            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
            // Any shape other than an object with a non-blank string "reply" returns null, so the
            // caller shows its own message.
            return document.RootElement.ValueKind is JsonValueKind.Object
                                           && document.RootElement.TryGetProperty("reply", out var reply)
                                           && reply.ValueKind is JsonValueKind.String
                                           && !string.IsNullOrWhiteSpace(reply.GetString())
                ? reply.GetString()!.Trim()
                : null;
        }
        catch (ManagedCreditsExhaustedException)
        {
            // A hosted credit cap means stop; it is passed on to the caller.
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Unparseable JSON and provider errors end here; a cancellation the caller asked for
            // is not caught and propagates.
            _logger.LogWarning(ex, "The reply about a change that was not applied could not be written.");
            return null;
        }
    }
}
