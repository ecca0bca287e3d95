/*
 * Runs a single model call for an investigation step and always returns a JSON object payload. It
 * builds or accepts a prompt and plans token budgets through the dispatch planner. It picks a
 * stage, capability, routed model and thinking level, then calls the provider. Concurrency stalls
 * get up to two retries, and completion-token starvation gets one retry with thinking disabled.
 * The response is then normalized: a structured payload first, then JSON parsed from text, then a
 * fixed clarification fallback.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Compression;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.RepositoryAwareness;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;
using GarneTo.Contracts.Cloud;

namespace GarneTo.Api.Core.Agent;

public sealed partial class LlmInvestigationLoop : ILlmInvestigationLoop, IContextProvider, IInvestigationReadDispatcher
{
    /// <summary>
    /// The returned Payload is always a JSON object: the provider's payload, an object parsed from
    /// its text, or the fallback. CurrentUnderstanding and ActionRationale come from the provider
    /// response and are null on the fallback path.
    /// </summary>
    private async Task<(JsonElement Payload, string CorrelationId, string? CurrentUnderstanding, string? ActionRationale)> CallModelAsync(
        LlmInvestigationRequest request,
        IReadOnlyList<string> observations,
        int callIndex,
        IReadOnlySet<string> visitedPaths,
        int retryCount,
        RepositoryInvestigationSnapshot repositorySnapshot,
        InvestigationPlanState? areaPlan,
        InvestigationAreaCoverageSnapshot? areaCoverage,
        string? currentTargetArea,
        bool forceFinal,
        IReadOnlyList<string> narrationSoFar,
        string? currentGoal,
        int unproductiveCallCount,
        ILLMProvider provider,
        IReadOnlyList<GarneTo.Api.Core.Agent.Models.PromptMessage>? reviewPrompt,
        CancellationToken cancellationToken)
    {
        // A supplied reviewPrompt replaces the built investigation prompt entirely, and it also
        // switches TemplateId to the review template below.
        var prompt = reviewPrompt ?? BuildInvestigationPrompt(
            request, observations, callIndex, visitedPaths, retryCount, repositorySnapshot, areaPlan, areaCoverage, currentTargetArea, forceFinal, narrationSoFar, currentGoal);
        var correlationId = InvestigationTelemetry.CreateCorrelationId(request.TaskId, callIndex);

        // Plan dispatch: separate safety from artifact requirement
        var estimatedPromptTokens = InvestigationDispatchPlanner.EstimatePromptTokens(prompt);
        // Every call after the first counts as a follow-up and is passed to the planner as
        // isRetry, whether or not it is a real retry: callIndex 0 gives false, callIndex 1 gives
        // true.
        var isFollowUp = callIndex > 0;
        var hasArtifactContext = InvestigationDispatchPlanner.HasArtifactContext(request.ExistingSections);

        var configuredMaxTokens = _modelTokenLimits.GetProfileMaxCompletionTokens(request.ExecutionProfile);
        var windowTokens = CompactionWindowTokens(_modelTokenLimits);

        var dispatchPlan = _dispatchPlanner.Plan(
            estimatedPromptTokens: estimatedPromptTokens,
            profileMaxCompletionTokens: configuredMaxTokens,
            modelContextWindowTokens: windowTokens,
            selectedProfile: request.ExecutionProfile,
            hasArtifactContext: hasArtifactContext,
            isRetry: isFollowUp,
            hasStructuredJsonRequirement: true);

        _telemetry.RecordPlanTelemetry(
            correlationId,
            request.TaskId,
            callIndex,
            dispatchPlan,
            request.ExecutionProfile);

        // An unsafe plan is only logged. The call still goes ahead with the same request and the
        // plan's token limit.
        if (!dispatchPlan.DispatchSafe)
        {
            _logger.LogWarning(
                "Investigation dispatch not safe. taskId={TaskId} callIndex={CallIndex} estimatedPromptTokens={EstimatedTokens} reservedCompletionTokens={ReservedTokens} failureReason={FailureReason}",
                request.TaskId, callIndex, dispatchPlan.EstimatedPromptTokens, dispatchPlan.ReservedCompletionTokens, dispatchPlan.FailureReason);
        }

        var investigationStage = ResolveInvestigationStage(ResolveEffectiveMode(request));
        // Escalation overwrites the stage with "deep_investigation". That stage then drives the
        // capability, the routed model and the thinking level chosen below.
        if (ShouldEscalateInvestigation(investigationStage, unproductiveCallCount))
        {
            investigationStage = "deep_investigation";
            _logger.LogInformation(
                "Investigation escalated to the premium model: {UnproductiveCalls} calls surfaced nothing new. taskId={TaskId} callIndex={CallIndex}",
                unproductiveCallCount, request.TaskId, callIndex);
        }
        // Without a capability router, Model stays null and the request carries only the profile
        // and capability.
        var resolvedPerCallModel = _capabilityRouter is not null
            ? ResolveRoutedModelForStage(investigationStage, estimatedPromptTokens, request.Images.Count > 0)
            : null;

        var thinkingLevel = _modelRouterOptions?.CurrentValue.ResolveThinkingLevel(investigationStage);

        // MaxCompletionTokens is sent only when the plan yields a positive limit. A plan value of
        // 0 leaves it null.
        var llmRequest = new LlmExecutionRequest
        {
            TaskType = request.TaskType,
            PromptType = GarneTo.Api.Core.Agent.Models.PromptType.ExecutionPrompt,
            TemplateId = reviewPrompt is null ? "investigation.readonly.v1" : "investigation.review.v1",
            Messages = prompt,
            ResponseFormat = LlmResponseFormat.JsonObject,
            Profile = request.ExecutionProfile,
            Capability = StageCapabilityMap.ForStage(investigationStage),
            Model = resolvedPerCallModel,
            ThinkingLevel = thinkingLevel,
            MaxCompletionTokens = dispatchPlan.EffectiveMaxTokens > 0 ? dispatchPlan.EffectiveMaxTokens : null
        };

        // providerStopwatch is assigned and used only inside the starvation branch, so it times
        // just that retry.
        Stopwatch providerStopwatch;
        LlmProviderResponse providerResponse;
        var overflowRetries = 0;
        // This allows at most three attempts for LlmConcurrencyException: the first plus two
        // retries, with no delay between them. A third stall, a stall after cancellation, or any
        // other exception fails the filter and propagates out of the method.
        while (true)
        {
            try
            {
                providerResponse = await provider.ExecuteAsync(llmRequest, cancellationToken);
                break;
            }
            catch (LlmConcurrencyException error) when (overflowRetries < 2 && !cancellationToken.IsCancellationRequested)
            {
                // A stalled provider call is retried instead of failing the investigation.
                overflowRetries++;
                _logger.LogWarning(
                    error,
                    "Investigation model call stalled; retrying. taskId={TaskId} callIndex={CallIndex} attempt={Attempt} failure={Failure}",
                    request.TaskId, callIndex, overflowRetries, error.Failure);
            }
        }

        // A reasoning model can spend its whole completion budget reasoning and return no
        // answer at all. On that starvation, retry once with thinking disabled so the same
        // budget goes to the answer instead.
        if (string.Equals(providerResponse.FailureType, "CompletionTokenStarvation", StringComparison.OrdinalIgnoreCase))
        {
            providerStopwatch = Stopwatch.StartNew();
            _logger.LogWarning(
                "Investigation model spent its completion budget on reasoning and returned no answer; retrying once with thinking disabled. taskId={TaskId} callIndex={CallIndex} reasoningChars={ReasoningChars} budgetTokens={BudgetTokens} spentCompletionTokens={SpentCompletionTokens}",
                request.TaskId, callIndex, providerResponse.TextContent?.Length ?? 0, llmRequest.MaxCompletionTokens, providerResponse.CompletionTokens);
            // The retry copies the listed fields by hand with IsRetry set and thinking turned off;
            // any request field not listed here takes its default. There is only one such retry.
            // If it starves again, its response goes on to parsing and usually ends in the
            // fallback.
            providerResponse = await provider.ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = llmRequest.TaskType,
                PromptType = llmRequest.PromptType,
                TemplateId = llmRequest.TemplateId,
                Messages = llmRequest.Messages,
                Model = llmRequest.Model,
                Capability = llmRequest.Capability,
                Profile = llmRequest.Profile,
                ResponseFormat = llmRequest.ResponseFormat,
                MaxCompletionTokens = llmRequest.MaxCompletionTokens,
                Temperature = llmRequest.Temperature,
                IsRetry = true,
                ThinkingLevel = ThinkingLevel.None
            }, cancellationToken);
            providerStopwatch.Stop();

            _logger.LogInformation(
                "Investigation starvation retry completed. taskId={TaskId} callIndex={CallIndex} recovered={Recovered} retryMs={RetryMs} retryCompletionTokens={RetryCompletionTokens}",
                request.TaskId,
                callIndex,
                providerResponse.Payload.ValueKind == JsonValueKind.Object || !string.IsNullOrWhiteSpace(providerResponse.TextContent),
                providerStopwatch.ElapsedMilliseconds,
                providerResponse.CompletionTokens);
        }

        // Telemetry is recorded once, for the final response. When the starvation retry ran, the
        // first starved response is reflected only in the warning log above.
        _telemetry.RecordProviderTelemetry(
            correlationId,
            request.TaskId,
            callIndex,
            providerResponse,
            request.ExecutionProfile,
            0);

        // A structured object payload from the provider takes precedence over any text content.
        if (providerResponse.Payload.ValueKind == JsonValueKind.Object)
        {
            return (providerResponse.Payload, correlationId, providerResponse.CurrentUnderstanding, providerResponse.ActionRationale);
        }

        if (!string.IsNullOrWhiteSpace(providerResponse.TextContent))
        {
            // Non-blank text that holds a JSON object is used; text that is no JSON, or a root
            // that is an array or scalar, falls through to the fallback.
            try
            {
                using var parsed = JsonDocument.Parse(providerResponse.TextContent);
                if (parsed.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // Clone is required because the using declaration disposes parsed when the
                    // method returns, and an uncloned RootElement would then point into a disposed
                    // document.
                    return (parsed.RootElement.Clone(), correlationId, providerResponse.CurrentUnderstanding, providerResponse.ActionRationale);
                }
            }
            catch (JsonException)
            {
            }
        }

        // When nothing usable arrives, the fixed payload turns the step into a final
        // clarification_request action instead of throwing. An array root, invalid JSON or blank
        // text all reach this point.
        var fallback = JsonDocument.Parse("{\"action\":\"final\",\"kind\":\"clarification_request\",\"content\":\"I could not parse the investigation response.\"}");
        return (fallback.RootElement.Clone(), correlationId, null, null);
    }
}
