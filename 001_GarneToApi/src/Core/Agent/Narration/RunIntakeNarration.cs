namespace GarneTo.Api.Core.Agent.Narration;

using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

/// <summary>
/// What the agent says about a request before it acts.
///
/// A plan is a list of operations. It could only ever say "writing
/// <c>docs/vision.md</c>" - structured, and entirely mechanical. It could not say
/// what the agent made of the request: that the user wants a vision *document*
/// rather than the prototype, that it has named one open question, which piece it
/// will write next.
///
/// This is the description. It is read as the agent continuing the conversation,
/// because that is what it is: the same agent, about to act. It does not restate
/// the request (the user wrote it) and it does not paraphrase the plan (the plan
/// sits next to it). It adds the one thing the user cannot have had at this
/// point - the agent's own reading - or it says nothing at all.
/// </summary>
public sealed record RunIntakeNarration(string Understanding, string NextAction);

/// <summary>
/// What the agent says once it has produced something, and what it would do next.
///
/// It belongs in the reply rather than in the result panel: the user asks in the
/// chat, they read the answer in the chat, and the conclusion - the "what would
/// you like next" moment - has to be there. It is produced deliberately, after the
/// work, while the result is still in context.
/// </summary>
public sealed record RunOutcomeNarration(string Summary, string NextStep);

/// <summary>
/// Makes the agent's own account of the request and of the result.
///
/// It is one conversation with the model. The request is given to it and it
/// answers as itself, continuing a conversation it was part of. Asking for the
/// understanding and the plan as two round trips would have been simpler and
/// worse: two calls, each of which knows nothing about the other. The agent
/// answers in one breath because it is one breath - it holds the request, and
/// what it is about to do about it.
///
/// Every failure here returns <c>null</c> rather than throwing. The narration is
/// situational awareness, not a contract: a run must not fail because the phone
/// could not be told about it. The honest state when this runs dry is no
/// narration at all - never a line written by somebody who has not done the work.
/// </summary>
public sealed class RunNarrator : IRunNarrator
{
    /// <summary>
    /// Caps how much of the produced document the outcome narration sees; anything longer is
    /// reduced to an outline and an opening by DescribeProduced.
    /// </summary>
    private const int MaxProducedContentChars = 6000;

    private readonly TimeSpan _budget;
    private readonly ILogger<RunNarrator> _logger;

    private const string IntakeSystemPrompt =
        """
        You are about to start a piece of work. In two short sentences, tell the user what you understood and
        what you are about to do.

        The understanding must ADD something: what the request actually amounts to, the pieces you can see in
        it, anything it leaves open or ambiguous. Never restate the request back in its own words — the user
        wrote it and already knows what it says. If something important is unspecified, say so plainly.

        Write as yourself, to them: "You want…", "I'll…". No headings, no bullets, no preamble.

        YOU ARE CONTINUING A CONVERSATION YOU WERE PART OF. When you are given the conversation so far, you said
        everything in it as the assistant, and when you are given the document, you have it as it stands now. Never
        say you need to read, look at, check or get oriented on anything you were given, and never call something
        unclear that the conversation or the document already settles. Raise an open question only when it truly
        changes the work and you cannot settle it sensibly yourself; otherwise say the choice you are making.

        Reply with JSON only:
        {"understanding": "one or two sentences", "nextAction": "one sentence about what you are doing now"}
        """;

    private const string OutcomeSystemPrompt =
        """
        You have just produced something for the user. In two or three short sentences, tell them what is in
        it, and propose the single most useful next step.

        The summary must describe what you ACTUALLY produced — its real sections, the decisions it records,
        what it deliberately leaves open. Do not describe the file, its name or its size; they can see those.
        The next step must follow from the content: propose the specific thing you would do next, not a
        generic offer to continue.

        Write as yourself, to them. No headings, no bullets.

        Reply with JSON only:
        {"summary": "two or three sentences", "nextStep": "one sentence proposing what to do next"}
        """;

    public RunNarrator(ILogger<RunNarrator> logger, TimeSpan? budget = null)
    {
        _logger = logger;
        // With no budget given, each narration call gets 25 seconds before the run carries on
        // without it.
        _budget = budget ?? TimeSpan.FromSeconds(25);
    }

    public Task<RunIntakeNarration?> DescribeIntakeAsync(
        string objective,
        string deliverablePath,
        ILLMProvider provider,
        CancellationToken cancellationToken,
        string? conversation = null,
        string? existingDocument = null)
    {
        return NarrateAsync(
            "narrate.intake.v1",
            IntakeSystemPrompt,
            IntakeMessage(objective, deliverablePath, conversation, existingDocument),
            provider,
            root =>
            {
                var understanding = ReadString(root, "understanding");
                var nextAction = ReadString(root, "nextAction");
                // Both fields are required; a reply missing either one yields no intake narration
                // rather than half of one.
                return string.IsNullOrWhiteSpace(understanding) || string.IsNullOrWhiteSpace(nextAction)
                    ? null
                    : new RunIntakeNarration(understanding, nextAction);
            },
            cancellationToken);
    }

    public Task<RunOutcomeNarration?> DescribeOutcomeAsync(
        string objective,
        string deliverablePath,
        string producedContent,
        ILLMProvider provider,
        CancellationToken cancellationToken)
    {
        var message =
            $"The request:\n{objective}\n\n" +
            $"What you produced, saved as {deliverablePath}:\n" +
            DescribeProduced(producedContent, MaxProducedContentChars);

        return NarrateAsync(
            "narrate.outcome.v1",
            OutcomeSystemPrompt,
            message,
            provider,
            root =>
            {
                var summary = ReadString(root, "summary");
                // Only the summary is required here; a missing or non-string nextStep still
                // produces an outcome, with NextStep null.
                return string.IsNullOrWhiteSpace(summary)
                    ? null
                    : new RunOutcomeNarration(summary, ReadString(root, "nextStep"));
            },
            cancellationToken);
    }

    private async Task<T?> NarrateAsync<T>(
        string templateId,
        string systemPrompt,
        string userMessage,
        ILLMProvider provider,
        Func<System.Text.Json.JsonElement, T?> parse,
        CancellationToken cancellationToken)
        where T : class
    {
        try
        {
            // Linked so that either the caller's cancellation or the budget cancels the provider
            // call.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(_budget);
            var call = provider.ExecuteAsync(
                new LlmExecutionRequest
                {
                    TaskType = Core.Agent.Models.TaskType.Generate,
                    PromptType = Core.Agent.Models.PromptType.ExecutionPrompt,
                    TemplateId = templateId,
                    Profile = LlmExecutionProfile.Structured,
                    ResponseFormat = LlmResponseFormat.JsonObject,
                    // Thinking measurably slows this and buys nothing for a paragraph.
                    ThinkingLevel = ThinkingLevel.None,
                    MaxCompletionTokens = 400,
                    Messages =
                    [
                        new() { Role = "system", Content = systemPrompt },
                        new() { Role = "user", Content = userMessage }
                    ]
                },
                deadline.Token);

            // Two clocks, because the deadline is not enough on its own: a provider
            // that ignores cancellation must still not hold the narration up.
            var timedOut = await Task.WhenAny(call, Task.Delay(_budget, cancellationToken))
                .ConfigureAwait(false) != call;

            if (timedOut)
            {
                _logger.LogWarning(
                    "Narration did not answer within {Seconds:0}s; answering without it. template={Template}",
                    _budget.TotalSeconds,
                    templateId);
                return null;
            }

            var response = await call.ConfigureAwait(false);
            // A provider that already parsed the reply into an object is used as is; otherwise the
            // raw text is searched for a JSON object.
            var text = ExtractJson(response.Payload.ValueKind == System.Text.Json.JsonValueKind.Object
                ? response.Payload.GetRawText()
                : response.TextContent);

            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Malformed JSON throws here and is caught below, becoming null like every other
            // failure.
            using var document = System.Text.Json.JsonDocument.Parse(text);
            // A JSON array or scalar at the root is treated as no narration.
            return document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                ? parse(document.RootElement)
                : null;
        }
        catch (ManagedCreditsExhaustedException)
        {
            // This one is not swallowed. An exhausted allowance has to stop the run,
            // and do so loudly.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure, including the caller's own cancellation, is logged and swallowed,
            // so a cancelled run gets null here rather than an exception.
            _logger.LogWarning(exception, "Narration could not run. template={Template}", templateId);
            return null;
        }
    }

    private static string? ReadString(System.Text.Json.JsonElement root, string name)
    {
        // A property that is present but not a string, such as a number or null, reads as absent.
        return root.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private static string? ExtractJson(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        var trimmed = content.Trim();
        var start = trimmed.IndexOf('{');
        var end = trimmed.LastIndexOf('}');
        // Takes the span from the first '{' to the last '}', which drops code fences or prose
        // around the object; for "```json {\"a\":1} ```" it yields "{\"a\":1}". No '{', or no '}'
        // after it, gives null.
        return start < 0 || end <= start ? null : trimmed[start..(end + 1)];
    }

    /// <summary>
    /// What the agent is told on the intake narration.
    ///
    /// <paramref name="objective" /> is the user's request alone.
    ///
    /// <paramref name="conversation" /> is the exchange so far, so the narration
    /// continues the conversation rather than opening it afresh on every turn.
    ///
    /// <paramref name="existingDocument" /> is what this turn works toward. When it
    /// is present, the message says the deliverable is being revised, gives its
    /// length and lists its outline.
    /// </summary>
    private static string IntakeMessage(
        string objective, string deliverablePath, string? conversation, string? existingDocument)
    {
        var message = new System.Text.StringBuilder();
        // Conversation comes first so the request reads as its latest turn.
        if (!string.IsNullOrWhiteSpace(conversation))
        {
            message.Append("The conversation so far:\n")
                .Append(conversation!.Trim())
                .Append("\n\n");
        }

        message.Append("The request:\n").Append(objective).Append("\n\n");

        if (string.IsNullOrWhiteSpace(existingDocument))
        {
            message.Append("You will write: ").Append(deliverablePath);
            return message.ToString();
        }

        // The outline is what the revision has to get right about structure.
        var outline = existingDocument
            .Split('\n')
            .Select(line => line.TrimEnd())
            .Where(line => line.StartsWith('#'))
            .ToArray();

        message
            .Append("You will revise ").Append(deliverablePath)
            .Append(", which you have in full (").Append(existingDocument.Length)
            .Append(" characters). Its outline:\n")
            .Append(string.Join("\n", outline));

        return message.ToString();
    }

    /// <summary>
    /// What the outcome narration is shown: the document, or - when it is too
    /// long to show whole - its outline and its opening, with the cut said in the
    /// open, where it is otherwise indistinguishable from a sentence ending.
    /// </summary>
    internal static string DescribeProduced(string content, int maximum)
    {
        // Content within the limit is passed whole; null becomes an empty string.
        if (string.IsNullOrEmpty(content) || content.Length <= maximum)
        {
            return content ?? string.Empty;
        }

        var outline = content
            .Replace("\r\n", "\n")
            .Split('\n')
            .Where(line => line.TrimStart().StartsWith('#'))
            .Select(line => line.Trim())
            .ToArray();

        var shown = new System.Text.StringBuilder();
        // The header says the document is complete, so the model does not mistake the shortened
        // view for a truncated file.
        shown.Append("[The saved document is complete: ")
            .Append(content.Length)
            .Append(" characters. Only its outline and its ")
            .Append("opening are shown here - do not describe the document as cut short or truncated.]\n");
        if (outline.Length > 0)
        {
            shown.Append("Outline (every heading):\n")
                .Append(string.Join('\n', outline.Take(120)))
                .Append("\n\nOpening:\n");
        }

        // The opening fills whatever room the header and outline leave, but never less than 1000
        // characters, so the result can exceed the maximum. With the 6000 limit and a
        // 1500-character header and outline, 4500 characters of opening are shown.
        var openingChars = Math.Max(1000, maximum - shown.Length);
        // Content is known to be longer than the maximum here, so the Min only matters when the
        // 1000-character floor exceeds the content length.
        shown.Append(content[..Math.Min(openingChars, content.Length)])
            .Append("\n[... the rest of the document continues on disk ...]");
        return shown.ToString();
    }

    private static string? Truncate(string? value, int maximum)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value.Length <= maximum ? value : value[..maximum] + "\n… (truncated)";
    }
}
