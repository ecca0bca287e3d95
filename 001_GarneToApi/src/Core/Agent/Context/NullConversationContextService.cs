/*
 * Holds a no-op conversation context service and a model-backed conversation summarizer. The no-op
 * service reports an empty status, never compacts, deletes nothing and refuses rollover. The
 * summarizer estimates the size of the entries it is given and lets an optional capability router
 * pick a provider and model for the summary stage. Without a routed choice, it falls back to the
 * default non-local provider. It sends the entries as JSON in the user message and returns the
 * model's JSON object, or its plain text when no object came back.
 */
using System.Text.Json;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Persistence;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;
using GarneTo.Contracts.Cloud;

namespace GarneTo.Api.Core.Agent.Context;

/// <summary>
/// Carries the status after recording, whether compaction ran, and the transcript messages kept
/// afterwards.
/// </summary>
public sealed record ConversationContextUpdateResult(
    ConversationContextStatus Status,
    bool Compacted,
    IReadOnlyList<ConversationTranscriptMessage> RetainedMessages);

public sealed class NullConversationContextService : IConversationContextService
{
    public static readonly NullConversationContextService Instance = new();

    public Task<ConversationContextStatus> GetStatusAsync(
        string sessionId,
        string workspaceRoot,
        CancellationToken cancellationToken = default)
    {
        // A null session id becomes an empty string, so the status never has a null
        // ConversationId.
        return Task.FromResult(new ConversationContextStatus { ConversationId = sessionId ?? string.Empty });
    }

    public async Task<ConversationContextUpdateResult> RecordAndCompactIfNeededAsync(
        string sessionId,
        string workspaceRoot,
        bool force = false,
        CancellationToken cancellationToken = default)
    {
        // Reuses GetStatusAsync so both methods report the same status. The force flag has no
        // effect here, and no messages are retained.
        var status = await GetStatusAsync(sessionId, workspaceRoot, cancellationToken);
        return new ConversationContextUpdateResult(
            status,
            Compacted: false,
            RetainedMessages: Array.Empty<ConversationTranscriptMessage>());
    }

    public Task<ConversationRolloverResult> RolloverAsync(
        string sessionId,
        string workspaceRoot,
        string? newSessionId = null,
        CancellationToken cancellationToken = default)
    {
        // The method is not async, so this throws as soon as it is called, not when the returned
        // task is awaited.
        throw new InvalidOperationException("Conversation rollover is unavailable.");
    }

    public Task<bool> DeleteAsync(
        string sessionId,
        string workspaceRoot,
        CancellationToken cancellationToken = default)
    {
        // Returns false because nothing is ever stored, so nothing can be deleted.
        return Task.FromResult(false);
    }

    public Task<int> DeleteAllAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(0);
    }
}

public sealed class LlmConversationSummarizer : IConversationSummarizer
{
    /// <summary>
    /// Stage key used to look up the capability this summarizer requests.
    /// </summary>
    private const string Stage = "summary";

    /// <summary>
    /// The provider factory is resolved from a fresh scope on each call, not held by this
    /// long-lived object.
    /// </summary>
    private readonly IServiceScopeFactory scopeFactory;
    /// <summary>
    /// When no router is supplied, every summary goes to the default non-local provider.
    /// </summary>
    private readonly ICapabilityModelRouter? capabilityRouter;

    public LlmConversationSummarizer(
        IServiceScopeFactory scopeFactory,
        ICapabilityModelRouter? capabilityRouter = null)
    {
        this.scopeFactory = scopeFactory;
        this.capabilityRouter = capabilityRouter;
    }

    public async Task<string> SummarizeAsync(
        ConversationSummaryRequest request,
        CancellationToken cancellationToken = default)
    {
        var capability = StageCapabilityMap.ForStage(Stage);
        // The input size is the sum of the estimated tokens of every entry's content. It is passed
        // to the router together with the capability.
        var summaryInputTokens = request.Entries.Sum(entry => TokenEstimator.Estimate(entry.Content));
        var routed = capabilityRouter?.Resolve(capability, summaryInputTokens);

        // The using declaration disposes the scope only when the method returns, after the awaited
        // call, so the provider stays usable for ExecuteAsync.
        using var scope = scopeFactory.CreateScope();
        var providerFactory = scope.ServiceProvider.GetRequiredService<ILLMProviderFactory>();
        // If the router is missing or returns null, the default non-local provider is created.
        // Otherwise the routed provider and model are used with the Structured profile.
        var provider = routed is null
            ? providerFactory.Create(useLocal: false)
            : providerFactory.Create(new LlmProviderSelection(
                routed.Provider,
                LlmExecutionProfile.Structured,
                routed.Model,
                false));

        // Model stays null when nothing was routed. The reply is requested as a JSON object with
        // no thinking and at most 12000 completion tokens. The system message is the summary
        // template, and the user message is the serialized entries.
        var response = await provider.ExecuteAsync(new LlmExecutionRequest
        {
            TaskType = TaskType.Review,
            PromptType = PromptType.ExecutionPrompt,
            TemplateId = ConversationSummaryPrompt.Template.AuditId,
            Model = routed?.Model,
            Capability = capability,
            Profile = LlmExecutionProfile.Structured,
            ResponseFormat = LlmResponseFormat.JsonObject,
            ThinkingLevel = ThinkingLevel.None,
            MaxCompletionTokens = 12000,
            Messages =
            [
                new PromptMessage { Role = "system", Content = ConversationSummaryPrompt.Template.TemplateText },
                new PromptMessage { Role = "user", Content = BuildInput(request) }
            ]
        }, cancellationToken).ConfigureAwait(false);

        // Returns the payload's raw JSON when it parsed as an object. Otherwise it returns the
        // text reply, or an empty string when that is null.
        return response.Payload.ValueKind == JsonValueKind.Object
            ? response.Payload.GetRawText()
            : response.TextContent ?? string.Empty;
    }

    private static string BuildInput(
        ConversationSummaryRequest request)
    {
        // The anonymous type's property names become the JSON keys as written, and each kind is
        // written as its enum name. previousSummaryThroughEntryId is null when there is no earlier
        // summary.
        var input = new
        {
            conversationKey = request.ConversationKey,
            previousSummaryThroughEntryId = request.PreviousSummary?.EntryId,
            entries = request.Entries.Select(entry => new
            {
                entryId = entry.EntryId,
                kind = entry.Kind.ToString(),
                role = entry.Role,
                content = entry.Content,
                payload = entry.Payload
            })
        };
        return JsonSerializer.Serialize(input);
    }
}
