using System.Text;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Documents;

/// <summary>Everything one authoring pass needs to know.</summary>
/// <param name="Objective">What the user asked for, verbatim.</param>
/// <param name="DocumentPath">Workspace-relative path of the file to produce, chosen by the caller.</param>
/// <param name="GatheredContext">What the run established about the project before authoring began.</param>
/// <param name="ExistingDocument">The document as it stands, when the user asked to revise it.</param>
/// <param name="Conversation">The turns leading here, oldest first, so the author knows what is being asked against.</param>
/// <param name="Brief">The model's own account of what it intends to write, settled before the document is authored.</param>
/// <param name="ReadFiles">Every file the research actually read, so the document is about this project's code.</param>
public sealed record WorkspaceDocumentRequest(
    string Objective,
    string DocumentPath,
    string GatheredContext,
    string? ExistingDocument = null,
    string? Conversation = null,
    string? Brief = null,
    string? ReadFiles = null);

/// <summary>
/// Produces the document a <see cref="AgentMode.Author"/> run was asked for, in one model call whose
/// whole answer is the document.
/// </summary>
public sealed class WorkspaceDocumentAuthor(ILogger<WorkspaceDocumentAuthor> logger) : IWorkspaceDocumentAuthor
{
    /// <summary>
    /// A document worth writing is never shorter than this. A response under it is a provider's
    /// error message arriving as prose, and writing that to the user's file would be worse than the
    /// run ending without the document at all.
    /// </summary>
    private const int MinimumDocumentChars = 400;

    /// <summary>The gathered context is trimmed to roughly this size; the document is the point.</summary>
    private const int MaxGatheredContextChars = 24_000;

    /// <summary>The instructions for the single call that writes the document.</summary>
    private const string SystemPrompt =
        "You write the document the user asked for, in full, as Markdown.\r\n\r\n" +
        "Write the COMPLETE document — everything it needs to be useful for the purpose the user gave it, at\r\n" +
        "the depth a professional would expect. Do not write a summary or an outline of a document you could\r\n" +
        "write; write the document.\r\n\r\n" +
        "THE REQUEST DECIDES WHAT IS IN IT. Work out what kind of document was asked for and what it covers,\r\n" +
        "and write that. A request for a database schema is a schema document, not a system design with a\r\n" +
        "schema section; a request for a frontend design covers the frontend. \"Complete\" means complete for\r\n" +
        "the scope you were given — never an excuse to widen it. If the request is narrow, the document is\r\n" +
        "narrow and thorough.\r\n\r\n" +
        "Rules:\r\n" +
        "- Answer with the document body only: Markdown, starting at its first heading. No preamble, no\r\n" +
        "  commentary, no code fence around the whole thing.\r\n" +
        "- Use the subject, scope and structure the user asked for. Do not substitute a different document\r\n" +
        "  type, and do not add sections about parts of the system they did not ask you to cover.\r\n" +
        "- Every factual claim about what EXISTS in the project - its stack, database, frameworks, how it\r\n" +
        "  authenticates, what calls what - must come from what you are given here: your plan, the files read,\r\n" +
        "  the findings. Never fill a gap with what projects like it usually use; where something was not\r\n" +
        "  established, say it was not established. Anything you are proposing is a proposal, and must read as one.\r\n" +
        "- An empty workspace is not a problem to report — a greenfield design is a normal thing to be asked\r\n" +
        "  for, and the absence of existing code is simply the starting point." +
        "\n- DIAGRAMS ARE MERMAID. Every diagram in the document - architecture, component and dependency views, " +
        "request and data flows, sequences, state machines, data models - is a fenced ```mermaid code block " +
        "(flowchart, sequenceDiagram, classDiagram, erDiagram or stateDiagram-v2, whichever fits), never ASCII art: " +
        "it is drawn as a chart where the document is read. Put each label containing spaces or punctuation in " +
        "double quotes, keep node ids to letters, digits and underscores, and follow each diagram with a sentence " +
        "saying what it shows. A document that describes a system or a flow includes the diagrams that make it " +
        "understandable at a glance." +
        "\n- NO SECRETS IN THE DOCUMENT. Never copy a password, API key, token, private key, connection-string " +
        "password, salt or other credential value into it, even one the code holds in plain text: name where it " +
        "lives (the file and line) and say what kind of secret it is. A document is shared; a secret in it is a leak.";

    /// <summary>Exposes the system prompt to tests without making it mutable anywhere.</summary>
    internal static string SystemPromptForTests => SystemPrompt;

    /// <inheritdoc />
    public async Task<string?> WriteAsync(
        WorkspaceDocumentRequest request,
        ILLMProvider provider,
        CancellationToken cancellationToken,
        Func<string, Task>? onProgress = null)
    {
        // Failing soft rather than throwing, so the caller goes on without the document; running out
        // of managed credits still propagates.
        try
        {
            // One request serves both the streamed attempt and the fallback call, so the two ask
            // the model for the same thing.
            var execution = new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                PromptType = PromptType.ExecutionPrompt,
                TemplateId = "author.workspace.document.v1",
                Profile = LlmExecutionProfile.Reasoning,
                ResponseFormat = LlmResponseFormat.PlainText,
                ThinkingLevel = ThinkingLevel.None,
                MaxCompletionTokens = 32_000,
                Messages =
                [
                    new PromptMessage { Role = "system", Content = SystemPrompt },
                    new PromptMessage { Role = "user", Content = BuildUserMessage(request) },
                ],
            };

            // Without a progress callback the stream is never tried and the document comes from a
            // single ordinary call.
            var text = onProgress is null
                ? null
                : await StreamAsync(provider, execution, onProgress, cancellationToken).ConfigureAwait(false);

            // Reached only when the stream was skipped, produced no text, or failed before any
            // text arrived; a stream that failed after text arrived throws instead, so the call is
            // not paid for twice.
            text ??= (await provider.ExecuteAsync(execution, cancellationToken).ConfigureAwait(false)).TextContent;

            // Unwrapping runs before both checks so a fence around the document counts neither
            // toward its length nor toward a revision's size.
            var content = Unwrap(text);
            // An existing document is never handed back to be replaced by something much shorter:
            // a revision that came back a fraction of its own size is not one.
            if (LosesMostOfTheDocument(request.ExistingDocument, content))
            {
                // The revision check runs before the minimum-length check, so an empty answer to a
                // revision is logged as lost content rather than as an unusable answer.
                logger.LogWarning(
                    "The revision of {Document} came back with most of it missing; not saving it. " +
                    "was={Was} now={Now}",
                    request.DocumentPath, request.ExistingDocument!.Length, content?.Length ?? 0);
                return null;
            }

            // Applies to new documents and to revisions alike: a revision that keeps three
            // quarters of its original can still be refused here if it is under 400 characters.
            if (string.IsNullOrWhiteSpace(content) || content.Length < MinimumDocumentChars)
            {
                logger.LogWarning(
                    "The document author returned nothing usable for {Document}. length={Length}",
                    request.DocumentPath, content?.Length ?? 0);
                return null;
            }

            logger.LogInformation(
                "Authored {Document} ({Length} chars).",
                request.DocumentPath, content.Length);

            return content;
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Rethrown ahead of the general catch below, which would otherwise turn it into a null
            // result.
            throw;
        }
        catch (Exception exception)
        {
            // Cancellation lands here as well and also comes back as null rather than an
            // exception.
            logger.LogWarning(exception,
                "The document author could not run for {Document}.", request.DocumentPath);
            return null;
        }
    }

    /// <summary>
    /// Streams the document, reporting the text so far each time another 1,500 characters have
    /// arrived and once more at the end, and returns the whole of it for the caller to unwrap and
    /// validate.
    ///
    /// Returns null when the stream yields nothing or fails before any text arrived, leaving the
    /// caller to fall back to the ordinary request.
    ///
    /// Throws when the stream or the forwarding fails after text has arrived, so the caller does not
    /// pay for the same call a second time.
    /// </summary>
    private async Task<string?> StreamAsync(
        ILLMProvider provider,
        LlmExecutionRequest execution,
        Func<string, Task> onProgress,
        CancellationToken cancellationToken)
    {
        var text = new StringBuilder();
        // Length of the text at the last report; progress fires once at least 1,500 new characters
        // have arrived since then, not on every chunk.
        var reported = 0;
        try
        {
            await foreach (var chunk in provider.ExecuteStreamAsync(execution, cancellationToken).ConfigureAwait(false))
            {
                if (!string.IsNullOrEmpty(chunk.Delta))
                {
                    text.Append(chunk.Delta);
                }

                // Checked after every chunk, including chunks with no text, but it can only become
                // true when text has grown.
                if (text.Length - reported >= 1_500)
                {
                    reported = text.Length;
                    // Each report sends the whole text so far, not just the new part, so the
                    // callback can replace what it shows.
                    await onProgress(text.ToString()).ConfigureAwait(false);
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException ||
                                           !cancellationToken.IsCancellationRequested)
        {
            if (text.Length > 0)
            {
                // Once text has arrived, a failure is not treated as "streaming unavailable",
                // because falling back would run the whole call again.
                throw;
            }

            logger.LogInformation(exception,
                "Streaming the document was not available; writing it in one call.");
            return null;
        }

        // Sends the final report only when text arrived after the last one, so the callback never
        // gets the same text twice in a row.
        if (text.Length > reported)
        {
            await onProgress(text.ToString()).ConfigureAwait(false);
        }

        // An empty stream returns null so the caller makes the ordinary call instead.
        return text.Length == 0 ? null : text.ToString();
    }

    /// <summary>
    /// True when a revision has dropped enough of an existing document that saving it would destroy
    /// work. <see langword="null"/> is a different case again — that is a request to create a document,
    /// and is checked against the minimum length instead.
    ///
    /// Thresholding rather than demanding at-least-as-long: a revision legitimately condenses, sections
    /// get reworked, and a real edit can be large without making the document shorter. Losing more than
    /// a quarter of it is treated as damage rather than change.
    /// </summary>
    internal static bool LosesMostOfTheDocument(string? existing, string? revised)
        => !string.IsNullOrWhiteSpace(existing) && (revised?.Length ?? 0) < existing.Length * 3 / 4;

    /// <summary>
    /// The conversation, what the user asked for, and what this run knows. Prose rather than JSON, on
    /// purpose: this model writes a document, not string fields.
    /// </summary>
    private static string BuildUserMessage(WorkspaceDocumentRequest request)
    {
        var builder = new StringBuilder();

        // Ahead of the objective on purpose: the objective is the latest turn, and what it means
        // cannot be judged in isolation from what had been accepted before it.
        if (!string.IsNullOrWhiteSpace(request.Conversation))
        {
            builder.Append("The conversation so far (you are the assistant in it):\n")
                .Append(request.Conversation!.Trim()).Append("\n\n");
        }

        // The objective is always written, even when it is empty.
        builder.Append("What the user asked for:\n").Append(request.Objective).Append("\n\n");

        if (!string.IsNullOrWhiteSpace(request.Brief))
        {
            builder
                .Append("Your plan for this document, from your own research and reasoning - write the document it describes, ")
                .Append("every section, in full:\n")
                .Append(request.Brief!.Trim()).Append("\n\n");
        }

        if (!string.IsNullOrWhiteSpace(request.ReadFiles))
        {
            builder
                .Append("The files your research read in this project - write the document from what they show, ")
                .Append("and say what they do not establish:\n")
                .Append(request.ReadFiles!.Trim()).Append("\n\n");
        }

        // The existing document goes in untrimmed and between markers, so what the model is told
        // to keep matches the stored text exactly.
        if (!string.IsNullOrWhiteSpace(request.ExistingDocument))
        {
            builder
                .Append("This document already exists; revise it as asked. Return the COMPLETE revised document: ")
                .Append("every part you were not asked to change kept exactly as it is, the requested changes made where ")
                .Append("they belong in its structure, and its numbering kept consistent.\n\n")
                .Append("The document as it is now:\n--- DOCUMENT ---\n")
                .Append(request.ExistingDocument).Append("\n--- END DOCUMENT ---\n\n");
        }

        builder.Append("Save it as: ").Append(request.DocumentPath).Append("\n\n");

        // The gathered context comes last and is the only part that gets truncated, so trimming it
        // never cuts off the instructions or the existing document.
        if (!string.IsNullOrWhiteSpace(request.GatheredContext))
        {
            builder
                .Append("What this run established about the project:\n")
                .Append(Truncate(request.GatheredContext, MaxGatheredContextChars))
                .Append('\n');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Removes a code fence the model wrapped the whole document in, which it often does even when
    /// told not to.
    /// </summary>
    private static string? Unwrap(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        var trimmed = content.Trim();
        // Only a leading fence is taken as a wrapper; a fence later in the text is part of the
        // document, for example a mermaid diagram.
        if (!trimmed.StartsWith("```", StringComparison.Ordinal))
        {
            return trimmed;
        }

        var firstNewline = trimmed.IndexOf('\n');
        if (firstNewline < 0)
        {
            return trimmed;
        }

        var fence = trimmed[..firstNewline].Trim();
        // A fence naming any language other than Markdown is not a wrapper around this document,
        // so the answer is kept as it came.
        if (fence.Length > 3 &&
            !fence.Equals("```markdown", StringComparison.OrdinalIgnoreCase) &&
            !fence.Equals("```md", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        var body = trimmed[(firstNewline + 1)..];
        // Uses the last fence so diagram fences inside the document stay intact; when there is no
        // closing fence, the rest of the text is kept.
        var closing = body.LastIndexOf("```", StringComparison.Ordinal);
        return (closing >= 0 ? body[..closing] : body).Trim();
    }

    private static string Truncate(string value, int maximum)
        => value.Length > maximum ? value[..maximum] + "\n… (truncated)" : value;
}
