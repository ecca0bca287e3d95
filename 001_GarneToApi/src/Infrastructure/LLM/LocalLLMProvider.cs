/*
 * Answers LLM requests with canned output instead of calling a model. Each request is first logged
 * at debug level and written to the trace writer, and then a reply is picked in a fixed order: the
 * cursor_edit.v1 template first, then plain-text format, then the task type. Every reply reports
 * zero tokens, a "complete" status and success. Narration and rationale are read from the
 * payload's current_understanding and action_rationale strings. Streaming runs the non-streaming
 * path and replays its result as two chunks.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Contracts;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Internal deterministic provider used when local LLM mode is enabled.
/// </summary>
public sealed class LocalLLMProvider : ILLMProvider
{
    private readonly ILLMTraceWriter _traceWriter;
    private readonly ILogger<LocalLLMProvider> _logger;
    /// <summary>
    /// Web defaults give camelCase property names in the serialized log and trace JSON; the
    /// instance is static so every call shares one options object.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    public LocalLLMProvider(
        ILLMTraceWriter traceWriter,
        ILogger<LocalLLMProvider> logger)
    {
        _traceWriter = traceWriter;
        _logger = logger;
    }

    public async Task<LlmProviderResponse> ExecuteAsync(
        LlmExecutionRequest request,
        CancellationToken cancellationToken = default)
    {
        LogLlmRequest(request, false);
        await WriteRequestTraceAsync(request, isStreaming: false, cancellationToken);
        // The template check comes before the response-format check, so cursor_edit.v1 always gets
        // a JSON edit payload, even when PlainText is requested.
        if (string.Equals(request.TemplateId, "cursor_edit.v1", StringComparison.Ordinal))
        {
            // True only when the last message's Content is a Dictionary<string, object> holding a
            // bool true under "selectionProvided". An empty message list, any other content type
            // or a non-bool value all lead to insert_at_cursor.
            var selectionProvided = request.Messages.LastOrDefault()?.Content is Dictionary<string, object> messageContent
                && messageContent.TryGetValue("selectionProvided", out var value)
                && value is bool boolValue
                && boolValue;
            var payloadJson = selectionProvided
                ? "{\"operation\":\"replace_selection\",\"content\":\"// Local deterministic cursor edit\"}"
                : "{\"operation\":\"insert_at_cursor\",\"content\":\"// Local deterministic cursor insert\"}";
            var cursorPayload = JsonDocument.Parse(payloadJson).RootElement;
            // Clone gives an element that does not depend on the parsed JsonDocument, and the
            // response keeps that element.
            var clonedCursorPayload = cursorPayload.Clone();
            // Neither canned cursor payload has current_understanding or action_rationale, so both
            // values come back null here.
            var (narration, rationale) = ExtractNarrationFields(clonedCursorPayload);
            return new LlmProviderResponse(
                clonedCursorPayload,
                clonedCursorPayload.GetRawText(),
                0,
                0,
                0,
                "complete",
                null,
                true,
                null,
                false,
                0,
                narration,
                rationale);
        }

        if (request.ResponseFormat == LlmResponseFormat.PlainText)
        {
            var text = "// TODO: add validation";
            if (request.Messages.LastOrDefault()?.Content is Dictionary<string, object> inlineMessage &&
                inlineMessage.TryGetValue("triggerKind", out var triggerKindValue) &&
                triggerKindValue is string triggerKind)
            {
                text = triggerKind switch
                {
                    "function" => $"{text}{PlatformConstants.NewLine}throw new NotImplementedException();",
                    "comment" => $"{text}{PlatformConstants.NewLine}_logger.LogInformation(\"TODO implemented\");",
                    "api_endpoint" => $"{text}{PlatformConstants.NewLine}if (!ModelState.IsValid){PlatformConstants.NewLine}{{{PlatformConstants.NewLine}    return BadRequest(ModelState);{PlatformConstants.NewLine}}}",
                    _ => text
                };
            }

            // For plain text the payload is an empty JSON object, so narration and rationale are
            // null, and the generated text goes in the second argument rather than in the payload.
            var plainTextNarrationPayload = JsonDocument.Parse("{}").RootElement;
            var (plainTextNarration, plainTextRationale) = ExtractNarrationFields(plainTextNarrationPayload.Clone());
            plainTextNarrationPayload = JsonDocument.Parse("{}").RootElement;
            return new LlmProviderResponse(
                plainTextNarrationPayload.Clone(),
                text,
                0,
                0,
                0,
                "complete",
                null,
                true,
                null,
                false,
                0,
                plainTextNarration,
                plainTextRationale);
        }

        // A task type without a case gets the "Unsupported local task type." object. The same
        // string is parsed as the payload and returned unchanged as the raw text.
        var content = request.TaskType switch
        {
            TaskType.Plan => """
{"steps":[{"description":"Review the target agent workflow and identify files that need changes.","targetPath":"GarneTo_Agent/WebAPI/GarneTo.Api/Core/Agent/AgentOrchestrator.cs","action":"modify","context":"Add the orchestration entry point for the requested change."}]}
""",
            TaskType.Generate => """
{"content":"Local deterministic generate response."}
""",
            TaskType.Fix => """
{"content":"Local deterministic fix response."}
""",
            TaskType.Modify => """
{"edits":[{"targetPath":"SampleClass.cs","search":"Console.WriteLine(\"Hello\");","replace":"Console.WriteLine(\"Hello\");\nConsole.WriteLine(\"Local deterministic comment\");"}]}
""",
            TaskType.Validate => """
{"content":"Local deterministic validation response.","isValid":true,"issues":[]}
""",
            _ => """
{"content":"Unsupported local task type."}
"""
        };

        // Plan and Modify payloads name fixed target paths, and the ExtractNarrationFields call
        // below yields null for every one of these canned objects.
        var payload = JsonDocument.Parse(content).RootElement;
        var clonedPayload = payload.Clone();
        var (payloadNarration, payloadRationale) = ExtractNarrationFields(clonedPayload);
        return new LlmProviderResponse(
            clonedPayload,
            content,
            0,
            0,
            0,
            "complete",
            null,
            true,
            null,
            false,
            0,
            payloadNarration,
            payloadRationale);
    }

    /// <summary>
    /// Tracing happens inside ExecuteAsync with isStreaming false, so a streamed request is logged
    /// and traced as "complete-request".
    /// </summary>
    public async IAsyncEnumerable<LlmStreamChunk> ExecuteStreamAsync(
        LlmExecutionRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var response = await ExecuteAsync(request, cancellationToken);
        // The first chunk carries the whole text: TextContent when it is non-null, otherwise the
        // payload's raw JSON.
        yield return new LlmStreamChunk(response.TextContent ?? response.Payload.GetRawText());
        // The closing chunk is empty, is flagged with true and carries the token totals, which are
        // all zero here.
        yield return new LlmStreamChunk(
            string.Empty,
            null,
            true,
            response.TotalTokens,
            response.PromptTokens,
            response.CompletionTokens);
    }

    /// <summary>
    /// Only role and content are kept from each message. They are serialized to compact JSON for a
    /// single debug entry, next to prompt type, task type, template, retry flag and streaming flag.
    /// </summary>
    private void LogLlmRequest(
        LlmExecutionRequest request,
        bool isStreaming)
    {
        var payload = new
        {
            TaskType = request.TaskType,
            TemplateId = request.TemplateId,
            IsRetry = request.IsRetry,
            Messages = request.Messages.Select(message => new
            {
                message.Role,
                message.Content
            }).ToArray()
        };

        _logger.LogDebug(
            "Raw LLM request sent. promptType={PromptType} taskType={TaskType} templateId={TemplateId} isRetry={IsRetry} streaming={IsStreaming} request={LlmRequest}",
            request.PromptType,
            request.TaskType,
            request.TemplateId,
            request.IsRetry,
            isStreaming,
            JsonSerializer.Serialize(payload, JsonOptions));
    }

    /// <summary>
    /// The trace entry is labelled "stream-request" or "complete-request". It has a small metadata
    /// object without messages, plus the full serialized request, which also includes PromptType
    /// and the messages.
    /// </summary>
    private async Task WriteRequestTraceAsync(
        LlmExecutionRequest request,
        bool isStreaming,
        CancellationToken cancellationToken)
    {
        var payload = new
        {
            TaskType = request.TaskType,
            PromptType = request.PromptType,
            TemplateId = request.TemplateId,
            IsRetry = request.IsRetry,
            IsStreaming = isStreaming,
            ResponseFormat = request.ResponseFormat.ToString(),
            Messages = request.Messages.Select(message => new
            {
                message.Role,
                message.Content
            }).ToArray()
        };

        await _traceWriter.WriteAsync(
            isStreaming ? "stream-request" : "complete-request",
            new
            {
                TaskType = request.TaskType,
                TemplateId = request.TemplateId,
                IsRetry = request.IsRetry,
                ResponseFormat = request.ResponseFormat.ToString(),
                IsStreaming = isStreaming
            },
            JsonSerializer.Serialize(payload, JsonOptions),
            cancellationToken);
    }

    /// <summary>
    /// A value is returned only when the property exists and is a JSON string; a missing key or any
    /// other value kind gives null. TryGetProperty requires an object element, and every payload
    /// passed here is an object.
    /// </summary>
    private static (string? Narration, string? Rationale) ExtractNarrationFields(JsonElement payload)
    {
        string? narration = payload.TryGetProperty("current_understanding", out var current) &&
            current.ValueKind == JsonValueKind.String
            ? current.GetString()
            : null;
        string? rationale = payload.TryGetProperty("action_rationale", out var action) &&
            action.ValueKind == JsonValueKind.String
            ? action.GetString()
            : null;
        return (narration, rationale);
    }
}
