using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Verification;

/// <summary>
/// A call the agent made that did not work, with what the correction step needs to propose another.
/// </summary>
public sealed record FailedAction(
    string Tool,
    string ArgumentsJson,
    string FailureMessage,
    string Objective,
    IReadOnlyCollection<string> AvailableTools,
    string? Evidence = null);

/// <summary>
/// The call the agent should make instead, or the reason none is offered.
/// </summary>
public sealed record ActionCorrection
{
    /// <summary>
    /// Tool and ArgumentsJson are set only when this is true.
    /// </summary>
    public bool Corrected { get; init; }

    public string? Tool { get; init; }

    public string? ArgumentsJson { get; init; }

    public string Why { get; init; } = string.Empty;

    /// <summary>
    /// Builds a declined correction; Tool and ArgumentsJson stay null, and only Corrected
    /// distinguishes this from an accepted one.
    /// </summary>
    public static ActionCorrection None(string why)
    {
        return new ActionCorrection
        {
            Corrected = false,
            Why = why,
        };
    }
}

/// <summary>
/// The agent's call did not work. Ask the model, with the failure in front of it, what it should have
/// called instead.
///
/// One call, not a loop: if the correction also fails the engine re-feeds its result the way it would
/// any other, and the model decides again with a step closer to the end. Bounding it here means a model
/// that cannot fix its own mistake costs two calls and then lets the run fail visibly, instead of
/// silently spending the whole command on guesses.
/// </summary>
public sealed class ActionCorrector : IActionCorrector
{
    private readonly ILogger<ActionCorrector> logger;

    // The message is bounded where it is produced — a host error can be kilobytes of stack trace —
    // and bounded again here, because this prompt has its own budget.
    private const int MaxFailureMessageCharacters = 1200;
    private const int MaxEvidenceCharacters = 2000;

    public ActionCorrector(ILogger<ActionCorrector> logger)
    {
        this.logger = logger;
    }

    public async Task<ActionCorrection> CorrectAsync(
        ILLMProvider provider,
        FailedAction action,
        CancellationToken cancellationToken)
    {
        // With no failed tool named or no tools to choose from there is nothing the model could
        // propose, so the provider is not called.
        if (string.IsNullOrWhiteSpace(action.Tool) || action.AvailableTools.Count == 0)
        {
            return ActionCorrection.None("Nothing to correct.");
        }

        try
        {
            var response = await provider.ExecuteAsync(
                new LlmExecutionRequest
                {
                    TaskType = TaskType.Validate,
                    PromptType = PromptType.ExecutionPrompt,
                    TemplateId = "correct.action.v1",
                    Profile = LlmExecutionProfile.Structured,
                    ResponseFormat = LlmResponseFormat.JsonObject,
                    ThinkingLevel = ThinkingLevel.None,
                    MaxCompletionTokens = 500,
                    Messages =
                    [
                        new PromptMessage { Role = "system", Content = SystemPrompt },
                        new PromptMessage { Role = "user", Content = BuildUserMessage(action) },
                    ],
                },
                cancellationToken);

            // A structured payload is preferred; when the provider returned no JSON object, the
            // raw text is parsed instead, which is why Parse tolerates surrounding text.
            var correction = Parse(
                response.Payload.ValueKind == JsonValueKind.Object ? response.Payload.GetRawText() : response.TextContent,
                action.AvailableTools);

            logger.LogInformation(
                "Action correction. failedTool={FailedTool} corrected={Corrected} correctedTool={CorrectedTool} why={Why}",
                action.Tool,
                correction.Corrected,
                correction.Tool ?? "(none)",
                Truncate(correction.Why, 200));

            return correction;
        }
        catch (ManagedCreditsExhaustedException)
        {
            throw;
        }
        catch (Exception exception)
        {
            logger.LogWarning(
                exception,
                "Action correction could not run. failedTool={FailedTool}",
                action.Tool);

            return ActionCorrection.None("The correction step could not run.");
        }
    }

    private static string BuildUserMessage(FailedAction action)
    {
        var message =
            $"OBJECTIVE:\r\n{action.Objective}\r\n\r\n"
            + $"THE CALL THAT DID NOT WORK:\r\n{action.Tool} {action.ArgumentsJson}\r\n\r\n"
            + $"WHY IT DID NOT WORK:\r\n{Truncate(action.FailureMessage, MaxFailureMessageCharacters)}\r\n\r\n"
            + $"TOOLS YOU MAY PROPOSE:\r\n{string.Join(", ", action.AvailableTools.OrderBy(name => name, StringComparer.Ordinal))}";

        if (string.IsNullOrWhiteSpace(action.Evidence))
        {
            return message;
        }

        // Established by the host, not inferred from the transcript — and they settle the cases the
        // failure message cannot. "No such file: apps/backend/Program.cs" is also what a command prints
        // when the directory it runs in is wrong, and without this the correction cites the missing
        // file instead of the missing directory.
        return message + "\r\n\r\nREAD OUT OF THE WORKSPACE (established by looking, treat as true):\r\n" + Truncate(action.Evidence, MaxEvidenceCharacters);
    }

    private static ActionCorrection Parse(string content, IReadOnlyCollection<string> availableTools)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return ActionCorrection.None("The correction step returned nothing.");
        }

        try
        {
            using var document = JsonDocument.Parse(ExtractJson(content));
            var root = document.RootElement;

            // A "why" that is missing or not a string becomes empty here; a non-string value makes
            // GetString throw, which is caught below and reported as unreadable.
            var why = root.TryGetProperty("why", out var whyElement)
                ? whyElement.GetString()?.Trim() ?? string.Empty
                : string.Empty;

            // Anything other than a JSON true counts as no correction, so a missing field, the
            // string "true" or 1 all decline and fall back to the model's reason or a generic one.
            if (!root.TryGetProperty("corrected", out var correctedElement)
                || correctedElement.ValueKind != JsonValueKind.True)
            {
                return ActionCorrection.None(string.IsNullOrWhiteSpace(why) ? "No correction offered." : why);
            }

            var tool = root.TryGetProperty("tool", out var toolElement) ? toolElement.GetString()?.Trim() : null;

            // A tool that was not in the list is a hallucination, not a correction. Refusing it here
            // stops the engine from preparing a call it has no tool for, which would fail the same way
            // again and spend the attempt for nothing.
            if (string.IsNullOrWhiteSpace(tool)
                || !availableTools.Contains(tool, StringComparer.OrdinalIgnoreCase))
            {
                return ActionCorrection.None($"The correction named a tool that does not exist: '{tool ?? "(none)"}'.");
            }

            // Arguments that are missing or not a JSON object, such as an array or a string,
            // become an empty object rather than declining the correction.
            var arguments = root.TryGetProperty("arguments", out var argumentsElement)
                && argumentsElement.ValueKind == JsonValueKind.Object
                    ? argumentsElement.GetRawText()
                    : "{}";

            return new ActionCorrection
            {
                Corrected = true,
                Tool = tool,
                ArgumentsJson = arguments,
                Why = string.IsNullOrWhiteSpace(why) ? $"Retrying with {tool}." : why,
            };
        }
        catch (JsonException)
        {
            return ActionCorrection.None("The correction step returned an unreadable answer.");
        }
    }

    private static string ExtractJson(string content)
    {
        // Models often wrap JSON in prose or code fences. Taking the first '{' to the last '}'
        // strips that; with no such pair the whole text goes to the parser, and a JsonException
        // then becomes a decline.
        var start = content.IndexOf('{');
        var end = content.LastIndexOf('}');

        return start >= 0 && end > start ? content[start..(end + 1)] : content;
    }

    private static string Truncate(string value, int maximum)
    {
        // The cut is by UTF-16 length, so the result is at most maximum characters plus the
        // ellipsis; for example a 1500-character message becomes 1200 characters followed by "…".
        return value.Length <= maximum ? value : value[..maximum] + "…";
    }

    /// <summary>
    /// The contract for this step, in full, because it is the whole of it — the model gets this and the
    /// failure, and nothing else. The rules that matter are the three that say DECLINE: a wrong guess
    /// costs a tool call for something the agent already knows, and these are the cases where another
    /// call is not the answer.
    /// </summary>
    private const string SystemPrompt =
        """
        An agent working on a codebase made a call that did not work. You are given the objective, the call,
        and the reason it did not work. Name the call it should make instead.

        You are not judging whether it failed — that is already established. You are choosing the next move.

        Rules:
        - Propose ONE call, using only the tools listed. A tool not on the list does not exist.
        - The correction must address the stated reason. Re-issuing the same call with cosmetic differences
          fails again for the same reason and wastes the attempt.
        - Where facts read out of the workspace are given, use them. A path that does not exist beside a
          listing of what does is not a puzzle: pick from the listing.

        DECLINE — {"corrected":false} — whenever another call is not the answer:
        - The reason is a REFUSAL rather than an error: a person denied permission, a read budget is spent,
          the same call was already made, the run is saying that more searching will not settle this.
          Routing around a refusal is not a correction, it is ignoring it. "That tool is blocked, so use a
          different tool to look at the same thing" is the clearest example of getting this wrong: it keeps
          the agent doing what it was told to stop doing, and the next guard will refuse that too.
        - The reason says the agent already has what it needs and should conclude.
        - You cannot name a call you actually believe will work.

        Only an ERROR is worth correcting — a path that does not exist, a directory that was not found, a
        malformed argument. Those describe a mistake in the call. A budget, a repeat, or a denial describes
        a decision about the call, and decisions are not obstacles to be worked around.

        Declining is a real answer and costs nothing. A guessed correction costs the attempt AND the call.

        Reply with JSON only:
        {"corrected":true,"tool":"<tool name>","arguments":{...},"why":"one sentence"}
        or
        {"corrected":false,"why":"one sentence"}
        """;
}
