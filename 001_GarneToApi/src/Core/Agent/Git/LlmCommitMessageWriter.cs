/*
 * Writes a commit message by asking a language model. The objective, the changed files and a
 * capped diff are combined into one user prompt, sent with a fixed system prompt, and a JSON
 * object is requested. The "message" string is taken from the structured payload when that is an
 * object, otherwise from the first complete JSON object found in the reply text. Credit exhaustion
 * and cancellation propagate. Any other failure, or a reply without a usable message, falls back
 * to a line derived from the objective or the file names.
 */
using System.Text;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Git;

/// <summary>
/// Asks the model for a commit message that describes the diff; when the model cannot answer,
/// the objective itself, cut to one line, is the message.
/// </summary>
public sealed class LlmCommitMessageWriter : ICommitMessageWriter
{
    /// <summary>
    /// A longer diff is cut to its first 12,000 characters, so for a large diff the model sees only
    /// its beginning.
    /// </summary>
    private const int MaxDiffChars = 12_000;

    private const string SystemPrompt =
        """
        You write git commit messages. Return ONLY minified JSON: {"message":"..."}.
        The message is a summary line in the imperative mood of at most 72 characters, optionally followed by a blank line and a short body.
        Describe what the diff changes and why, from the diff itself; do not invent changes it does not contain.
        """;

    private readonly ILLMProviderFactory _providerFactory;
    private readonly ILogger<LlmCommitMessageWriter>? _logger;

    public LlmCommitMessageWriter(ILLMProviderFactory providerFactory, ILogger<LlmCommitMessageWriter>? logger = null)
    {
        _providerFactory = providerFactory;
        _logger = logger;
    }

    public async Task<string> WriteAsync(string objective, IReadOnlyList<string> files, string diff, CancellationToken cancellationToken = default)
    {
        var user = new StringBuilder()
            .AppendLine("Request:").AppendLine(objective)
            .AppendLine().AppendLine("Changed files:").AppendLine(string.Join("\n", files))
            .AppendLine().AppendLine("Diff:").AppendLine(diff.Length <= MaxDiffChars ? diff : diff[..MaxDiffChars])
            .ToString();
        try
        {
            var response = await _providerFactory.Create(false).ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                PromptType = PromptType.ExecutionPrompt,
                TemplateId = "git.commit.message.v1",
                Profile = LlmExecutionProfile.Structured,
                ResponseFormat = LlmResponseFormat.JsonObject,
                ThinkingLevel = ThinkingLevel.Low,
                MaxCompletionTokens = 600,
                Messages = new[]
                {
                    new PromptMessage { Role = "system", Content = SystemPrompt },
                    new PromptMessage { Role = "user", Content = user },
                },
            }, cancellationToken).ConfigureAwait(false);

            // A default JsonElement has ValueKind Undefined, so a reply with no readable object
            // fails the check below and falls through to the fallback.
            var root = response.Payload.ValueKind == JsonValueKind.Object
                ? response.Payload
                : JsonResponseExtractor.TryExtractCompleteJsonObject(response.TextContent, out var json, out _)
                    ? JsonDocument.Parse(json).RootElement
                    : default;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(message.GetString()))
            {
                // Only trimmed here; the 72-character summary limit is asked of the model in the
                // prompt, not enforced on its answer.
                return message.GetString()!.Trim();
            }
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Rethrown so the general handler below does not turn credit exhaustion into a silent
            // fallback.
            throw;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The filter keeps cancellation propagating; every other failure is logged and the
            // fallback is used.
            _logger?.LogWarning(exception, "Commit message writing failed; the objective is used instead.");
        }

        // Examples: "Add login\nthen tests" gives "Add login", and a 100-character first line is
        // cut to 72. A blank objective with files a, b, c and d gives "Update a, b, c".
        var line = (objective ?? string.Empty).Split('\n')[0].Trim();
        return string.IsNullOrEmpty(line) ? "Update " + string.Join(", ", files.Take(3)) : line.Length <= 72 ? line : line[..72];
    }
}
