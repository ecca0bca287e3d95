/*
 * Produces a short inline code completion at an editor cursor by asking a language model under the
 * fast profile. SuggestAsync validates the request, marks the cursor inside the file text and
 * builds a system message with fixed rules plus a user message carrying the marked file. It runs
 * these through the provider selected for the request, then cleans the plain-text reply before
 * returning it with timing and token counts. The cursor marker links the steps: InsertCursorMarker
 * adds it, Trim centres the sent window on it, and SanitizeSuggestion strips any echo of it.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class InlineSuggestionService : IInlineSuggestionService
{
    /// <summary>
    /// Sent unchanged to the model as focusAreas in the user message.
    /// </summary>
    private static readonly string[] NextEditFocusAreas =
    {
        "missing logic",
        "validation",
        "logging",
        "error handling"
    };
    /// <summary>
    /// MaxPromptChars bounds the marked file text sent to the model. The other two limits cap the
    /// returned suggestion, lines first and then characters.
    /// </summary>
    private const int MaxPromptChars = 9000;
    private const int MaxSuggestionChars = 1200;
    private const int MaxSuggestionLines = 12;
    private const string CursorMarker = "<cursor/>";

    private readonly ILLMProviderFactory _providerFactory;
    private readonly ILogger<InlineSuggestionService> _logger;

    public InlineSuggestionService(
        ILLMProviderFactory providerFactory,
        ILogger<InlineSuggestionService> logger)
    {
        _providerFactory = providerFactory;
        _logger = logger;
    }

    public async Task<InlineSuggestionResponse> SuggestAsync(
        InlineSuggestionRequest request,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.FileContent))
        {
            throw new InvalidOperationException("fileContent is required.");
        }

        // Line and column are 1-based. Values above zero but past the end of the file are not
        // rejected here; InsertCursorMarker clamps them.
        if (request.CursorPosition.Line <= 0 || request.CursorPosition.Column <= 0)
        {
            throw new InvalidOperationException("cursorPosition.line and cursorPosition.column must be positive integers.");
        }

        // The timing covers provider selection, prompt building and the model call, but not
        // sanitizing.
        var stopwatch = Stopwatch.StartNew();
        // Local use and any explicit provider choice are resolved with the fast profile, the same
        // profile sent in the request below.
        var selection = LlmProviderSelectionResolver.Resolve(
            request.UseLocal,
            LlmExecutionProfile.Fast,
            request.ProviderSelection);
        var provider = _providerFactory.Create(selection);
        var messages = BuildPrompt(request);
        var response = await provider.ExecuteAsync(
            new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                TemplateId = "inline.v1",
                Messages = messages,
                ResponseFormat = LlmResponseFormat.PlainText,
                Profile = LlmExecutionProfile.Fast
            },
            cancellationToken);
        stopwatch.Stop();

        // A null reply becomes empty, which SanitizeSuggestion returns as is.
        var suggestion = SanitizeSuggestion(response.TextContent ?? string.Empty);
        _logger.LogDebug(
            "Inline suggestion generated in {DurationMs}ms for language {Language}. Length={Length}",
            stopwatch.ElapsedMilliseconds,
            request.Language,
            suggestion.Length);

        return new InlineSuggestionResponse
        {
            Suggestion = suggestion,
            Metadata = new ResponseMetadata
            {
                ExecutionTime = stopwatch.ElapsedMilliseconds,
                TokensUsed = response.TotalTokens
            }
        };
    }

    private static IReadOnlyList<PromptMessage> BuildPrompt(InlineSuggestionRequest request)
    {
        // The variable holds the file with the cursor marker inserted; Trim later cuts it to
        // MaxPromptChars around that marker.
        var numberedContent = InsertCursorMarker(request.FileContent, request.CursorPosition.Line, request.CursorPosition.Column);
        var triggerKind = NormalizeTriggerKind(request.TriggerKind);

        return new[]
        {
            new PromptMessage
            {
                Role = "system",
                Content = new Dictionary<string, object?>
                {
                    ["instruction"] = "Predict the next small, localized code edit at the cursor. Return plain text only. Return only the continuation to insert at the cursor, not the full file, not an explanation, and not markdown.",
                    ["rules"] = new[]
                    {
                        "Continue from the cursor naturally.",
                        "Prefer short, useful continuations.",
                        "Suggest the most likely immediate next edit after the recent developer action.",
                        "Prioritize missing logic, validation, logging, and error handling when they are the most obvious next step.",
                        "Keep the suggestion localized to the current block or line of work.",
                        "Do not repeat the existing snippet unless required for the immediate continuation.",
                        "Do not wrap the answer in code fences.",
                        "If there is no high-confidence localized next edit, return an empty string."
                    }
                }
            },
            new PromptMessage
            {
                Role = "user",
                Content = new Dictionary<string, object?>
                {
                    ["language"] = string.IsNullOrWhiteSpace(request.Language) ? "plaintext" : request.Language.Trim(),
                    ["cursorPosition"] = new Dictionary<string, int>
                    {
                        ["line"] = request.CursorPosition.Line,
                        ["column"] = request.CursorPosition.Column
                    },
                    ["triggerKind"] = triggerKind,
                    ["focusAreas"] = NextEditFocusAreas,
                    ["fileContent"] = Trim(numberedContent, MaxPromptChars)
                }
            }
        };
    }

    /// <summary>
    /// Example: " Manual " becomes "manual", and null or blank becomes "general".
    /// </summary>
    private static string NormalizeTriggerKind(string? triggerKind)
    {
        if (string.IsNullOrWhiteSpace(triggerKind))
        {
            return "general";
        }

        return triggerKind.Trim().ToLowerInvariant();
    }

    private static string InsertCursorMarker(string fileContent, int line, int column)
    {
        var normalized = fileContent.Replace("\r\n", "\n");
        var lines = normalized.Split('\n');
        var index = Math.Clamp(line - 1, 0, Math.Max(0, lines.Length - 1));
        var targetLine = lines.Length == 0 ? string.Empty : lines[index];
        var insertAt = Math.Clamp(column - 1, 0, targetLine.Length);
        if (lines.Length == 0)
        {
            return CursorMarker;
        }

        lines[index] = targetLine.Insert(insertAt, CursorMarker);
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The ^ and $ anchors apply to the whole string, so only a fence with an optional language tag
    /// at the very start and a fence at the very end are removed. The marker is stripped in case
    /// the model echoes it. Lines are capped at 12 before characters at 1200, so a long reply can
    /// still be cut mid-line.
    /// </summary>
    private static string SanitizeSuggestion(string suggestion)
    {
        if (string.IsNullOrWhiteSpace(suggestion))
        {
            return string.Empty;
        }

        var content = suggestion.Replace("\r\n", "\n");
        content = content.Replace(CursorMarker, string.Empty, StringComparison.Ordinal);
        content = Regex.Replace(content, @"^```[a-zA-Z0-9_-]*\n", string.Empty);
        content = Regex.Replace(content, @"\n```\s*$", string.Empty);
        content = content.TrimEnd();

        var lines = content.Split('\n');
        if (lines.Length > MaxSuggestionLines)
        {
            content = string.Join("\n", lines.Take(MaxSuggestionLines));
        }

        if (content.Length > MaxSuggestionChars)
        {
            content = content[..MaxSuggestionChars];
        }

        return content;
    }

    /// <summary>
    /// Null, empty, or text at or under the limit is returned unchanged.
    /// </summary>
    private static string? Trim(string? text, int maxChars)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxChars)
        {
            return text;
        }

        // The text is cut to a window centred on the cursor marker when present, otherwise from
        // the start.
        var markerIndex = text.IndexOf(CursorMarker, StringComparison.Ordinal);
        // Example: 20000 characters with the marker at 15000 and a 9000 limit give start 10500 and
        // the window 10500 to 19500. The clamp keeps the window inside the text, and with no
        // marker the first 9000 characters are kept.
        var start = markerIndex < 0 ? 0 : Math.Clamp(markerIndex - maxChars / 2, 0, text.Length - maxChars);
        return text.Substring(start, maxChars);
    }
}
