/*
 * Asks an LLM for one small edit at a cursor or selection in a single file. EditAsync validates
 * the request and picks a provider through LlmProviderSelectionResolver with the structured
 * profile. It then builds a two-message prompt whose user part holds the file text marked with a
 * cursor tag or selection tags and cut to a window around that mark. The JSON object reply is
 * parsed into an operation and content, and elapsed time and token count are attached. The
 * operation reported follows whether a selection was sent, not the model's own choice.
 */
using System.Diagnostics;
using System.Text.Json;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Services;

public sealed class CursorEditService : ICursorEditService
{
    private const string CursorMarker = "<cursor/>";
    private const string SelectionStartMarker = "<selection>";
    private const string SelectionEndMarker = "</selection>";
    /// <summary>
    /// Upper bound on characters of annotated file text sent to the model; Trim keeps a window of
    /// this size around the marker.
    /// </summary>
    private const int MaxPromptChars = 9_000;
    private readonly ILLMProviderFactory _providerFactory;

    public CursorEditService(ILLMProviderFactory providerFactory)
    {
        _providerFactory = providerFactory;
    }

    public async Task<CursorEditResponse> EditAsync(CursorEditRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.FileContent))
        {
            throw new InvalidOperationException("fileContent is required.");
        }

        // Cursor positions are 1-based; zero or negative values are rejected before any provider
        // is created.
        if (request.CursorPosition.Line <= 0 || request.CursorPosition.Column <= 0)
        {
            throw new InvalidOperationException("cursorPosition.line and cursorPosition.column must be positive integers.");
        }

        // Timing covers provider selection, prompt building, the model call and parsing, and stops
        // just before metadata is set.
        var stopwatch = Stopwatch.StartNew();
        var provider = _providerFactory.Create(LlmProviderSelectionResolver.Resolve(
            request.UseLocal,
            LlmExecutionProfile.Structured,
            request.ProviderSelection));
        var messages = BuildPrompt(request);
        var response = await provider.ExecuteAsync(new LlmExecutionRequest
        {
            TaskType = TaskType.Generate,
            TemplateId = "cursor_edit.v1",
            Messages = messages,
            ResponseFormat = LlmResponseFormat.JsonObject,
            Profile = LlmExecutionProfile.Structured
        }, cancellationToken);

        // Whether a selection was sent, not the model's reply, fixes which operation is expected.
        var parsed = ParseResponse(response.Payload, request.Selection is not null);
        stopwatch.Stop();
        parsed.Metadata = new ResponseMetadata
        {
            ExecutionTime = stopwatch.ElapsedMilliseconds,
            TokensUsed = response.TotalTokens
        };

        return parsed;
    }

    private static IReadOnlyList<PromptMessage> BuildPrompt(CursorEditRequest request)
    {
        var annotatedSnippet = AnnotateSnippet(request);
        return
        [
            new PromptMessage
            {
                Role = "system",
                Content = new Dictionary<string, object?>
                {
                    ["instruction"] = "Return only a JSON object with operation and content for a localized single-file edit. Do not plan. Do not return markdown. Do not rewrite the full file.",
                    ["response"] = new Dictionary<string, object?>
                    {
                        ["operation"] = request.Selection is null ? "insert_at_cursor" : "replace_selection",
                        ["content"] = "string"
                    },
                    ["rules"] = new[]
                    {
                        "If a selection is provided, edit only that selection and return replacement text only.",
                        "If no selection is provided, return only the localized text to insert at the cursor.",
                        "Keep the edit small and localized.",
                        "Do not modify outside the selected or cursor-local context.",
                        "If instruction is empty, make the most likely safe localized improvement."
                    }
                }
            },
            new PromptMessage
            {
                Role = "user",
                Content = new Dictionary<string, object?>
                {
                    ["instruction"] = string.IsNullOrWhiteSpace(request.Instruction)
                        ? "Apply a safe localized improvement at the current cursor context."
                        : request.Instruction.Trim(),
                    ["language"] = string.IsNullOrWhiteSpace(request.Language) ? "plaintext" : request.Language.Trim(),
                    ["cursorPosition"] = new Dictionary<string, object?>
                    {
                        ["line"] = request.CursorPosition.Line,
                        ["column"] = request.CursorPosition.Column
                    },
                    ["selectionProvided"] = request.Selection is not null,
                    ["annotatedContext"] = Trim(annotatedSnippet, MaxPromptChars)
                }
            }
        ];
    }

    private static string AnnotateSnippet(CursorEditRequest request)
    {
        // Folding CRLF to LF first keeps stray '\r' characters out of the split lines, so column
        // clamping measures only visible text.
        var content = request.FileContent.Replace("\r\n", "\n");
        if (request.Selection is null)
        {
            return InsertCursorMarker(content, request.CursorPosition.Line, request.CursorPosition.Column);
        }

        var lines = content.Split('\n');
        if (lines.Length == 0)
        {
            return $"{SelectionStartMarker}{SelectionEndMarker}";
        }

        // Selection positions are 1-based and are clamped into the file, with the end line kept at
        // or after the start line. For a 3-line file, StartLine 0 maps to index 0 and EndLine 10
        // maps to index 2.
        var startLine = Math.Clamp(request.Selection.StartLine - 1, 0, lines.Length - 1);
        var endLine = Math.Clamp(request.Selection.EndLine - 1, startLine, lines.Length - 1);
        var startColumn = Math.Clamp(request.Selection.StartColumn - 1, 0, lines[startLine].Length);
        var endColumn = Math.Clamp(request.Selection.EndColumn - 1, 0, lines[endLine].Length);

        // On a single line the end tag goes in first so the start tag, inserted at a lower column,
        // does not shift it. For "abcdef" with columns 2 and 4, the indexes are 1 and 3:
        // "abc</selection>def" becomes "a<selection>bc</selection>def".
        if (startLine == endLine)
        {
            var line = lines[startLine];
            lines[startLine] = line
                .Insert(endColumn, SelectionEndMarker)
                .Insert(startColumn, SelectionStartMarker);
            return string.Join("\n", lines);
        }

        // The tags sit on different lines, so inserting one cannot shift the other.
        lines[startLine] = lines[startLine].Insert(startColumn, SelectionStartMarker);
        lines[endLine] = lines[endLine].Insert(endColumn, SelectionEndMarker);
        return string.Join("\n", lines);
    }

    private static string InsertCursorMarker(string fileContent, int line, int column)
    {
        var lines = fileContent.Split('\n');
        if (lines.Length == 0)
        {
            return CursorMarker;
        }

        var lineIndex = Math.Clamp(line - 1, 0, lines.Length - 1);
        var clampedColumn = Math.Clamp(column - 1, 0, lines[lineIndex].Length);
        lines[lineIndex] = lines[lineIndex].Insert(clampedColumn, CursorMarker);
        return string.Join("\n", lines);
    }

    private static CursorEditResponse ParseResponse(JsonElement payload, bool hasSelection)
    {
        string? operation;
        // The payload must be a JSON object. A missing property becomes null, and GetString
        // accepts only a string or null value.
        if (payload.TryGetProperty("operation", out var operationProp))
        {
            operation = operationProp.GetString();
        }
        else
        {
            operation = null;
        }

        string? content;
        if (payload.TryGetProperty("content", out var contentProp))
        {
            content = contentProp.GetString();
        }
        else
        {
            content = null;
        }

        // The model's operation is kept only when it equals the expected one ignoring case, so an
        // "insert_at_cursor" reply to a selection request still comes back as "replace_selection".
        // Missing content becomes the empty string.
        var normalizedOperation = hasSelection ? "replace_selection" : "insert_at_cursor";
        if (!string.IsNullOrWhiteSpace(operation) &&
            string.Equals(operation, normalizedOperation, StringComparison.OrdinalIgnoreCase))
        {
            normalizedOperation = operation;
        }

        return new CursorEditResponse
        {
            Operation = normalizedOperation,
            Content = content ?? string.Empty
        };
    }

    /// <summary>
    /// Cuts to a window of maxChars characters around the cursor or selection start marker, or to
    /// the first maxChars characters when no marker is present.
    /// </summary>
    private static string Trim(string text, int maxChars)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxChars)
        {
            return text;
        }

        var markerIndex = text.IndexOf(CursorMarker, StringComparison.Ordinal);
        if (markerIndex < 0)
        {
            markerIndex = text.IndexOf(SelectionStartMarker, StringComparison.Ordinal);
        }

        // The window starts half of maxChars before the marker and is clamped so it fits. With
        // 20,000 characters and maxChars 9,000, a marker at 15,000 gives start 10,500, a marker at
        // 1,000 gives 0, and a marker at 19,800 is clamped to 11,000.
        var start = markerIndex < 0 ? 0 : Math.Clamp(markerIndex - maxChars / 2, 0, text.Length - maxChars);
        return text.Substring(start, maxChars);
    }
}
