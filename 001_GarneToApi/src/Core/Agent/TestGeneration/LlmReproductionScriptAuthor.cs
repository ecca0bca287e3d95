using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Writes a reproduction script by model.
///
/// <para>The prompt carries the same context the other script authors carry — the investigation's evidence and
/// the code under test — plus the last attempt and what its run found when a retry is asked for. Two things the
/// script must do are stated: it reproduces the reported problem by exercising the project's <em>own</em> code,
/// and it exits non-zero when that problem happens and zero when the behaviour is correct.</para>
/// </summary>
public sealed class LlmReproductionScriptAuthor : IReproductionScriptAuthor
{
    /// <summary>Per-section guard so one long section cannot crowd out the rest.</summary>
    private const int MaxSection = 12000;

    /// <summary>
    /// Only the exception is logged, never the reply, so a script's content does not end up in
    /// logs.
    /// </summary>
    private readonly ILogger<LlmReproductionScriptAuthor>? _logger;

    /// <summary>Creates the author.</summary>
    /// <param name="logger">Logs the reason when the model's reply cannot be used; never the script.</param>
    public LlmReproductionScriptAuthor(ILogger<LlmReproductionScriptAuthor>? logger = null)
    {
        _logger = logger;
    }

    internal static string SystemPromptForTest => SystemPrompt;

    // The contract with which the gate acts on it: "canReproduce" decides whether the gate tries to run anything,
    // "fileName"/"interpreter"/"content" are the script itself, and "why" is what the turn says it shows. The
    // run does the acceptance — the script's exit code is the verdict — so a wrong definition here is caught by
    // the loop rather than trusted.
    private const string SystemPrompt = """
        Write one standalone script that reproduces a problem a user reported, by running the project's REAL code.

        It is run from the project's root directory as `<interpreter> <path-to-script>`, where the script sits in a
        scratch folder inside the project. It must:
        - import or call the project's own code - never copy the logic into the script; make the project's own modules
          resolve from the project root, whatever the language (for example, Python needs the working directory first on
          sys.path; a Node script imports by a path relative to its own folder);
        - exercise exactly the scenario the user reported;
        - exit with code 0 when the behaviour is correct, and a non-zero code when the reported problem happens,
          printing what it observed and what it expected;
        - change no file, start no server, use no network, install nothing;
        - set up any data the way the project's data model requires it (required related records, non-null fields),
          taken from its own model, schema or migration files, whatever the language.

        If you need to see a project file you have not been shown - the code to call, the data model or schema - reply
        {"needFiles": ["workspace-relative path", ...]} (at most 6, from the project's file list) INSTEAD of the script.
        You are shown them once, and then write the script.

        If the reported problem cannot be shown by running code this way, set "canReproduce" to false.

        Reply with JSON only: {"canReproduce": true|false, "fileName": "a script file name in the project's language",
        "interpreter": "the program that runs it, by name",
        "content": "the whole script", "why": "one sentence: what it shows"}
        """;

    /// <inheritdoc />
    public async Task<ReproductionScript?> WriteAsync(
        ReproductionScriptRequest request,
        ILLMProvider provider,
        CancellationToken cancellationToken)
    {
        try
        {
            // The first ask passes no shown files, so the prompt carries the project's file list
            // instead.
            string reply = await AskAsync(request, null, provider, cancellationToken).ConfigureAwait(false);

            // The model may ask to see project files before it will write one — once. The second ask carries
            // what was read; a script written still short of what it needs fails in its own run, and the gate's
            // failure loop (the previous attempt and its output) hands the failure straight back.
            IReadOnlyList<string>? asked = ProjectFileRequests.Requested(Parsed(reply));
            // Only one round of file requests is honoured: the second reply is parsed as a script
            // even if it asks again, and then fails the canReproduce check and yields null.
            if (asked is { Count: > 0 })
            {
                // A null read means none of the requested paths existed; the model is told so
                // rather than shown nothing.
                string read = ProjectFileRequests.Read(request.WorkspaceRoot, asked)
                              ?? "(none of those files exist in the project)";
                reply = await AskAsync(request, read, provider, cancellationToken).ConfigureAwait(false);
            }

            if (string.IsNullOrWhiteSpace(reply))
            {
                return null;
            }

            using JsonDocument document = JsonDocument.Parse(reply);
            JsonElement root = document.RootElement;
            // canReproduce must be literally JSON true; a missing field, a string "true" or false
            // all count as declining.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("canReproduce", out JsonElement can) || can.ValueKind != JsonValueKind.True)
            {
                return null;
            }

            string? file = Text(root, "fileName");
            string? interpreter = Text(root, "interpreter");
            string? content = Text(root, "content");
            // "why" alone may be missing; it becomes empty rather than rejecting an otherwise
            // runnable script.
            return string.IsNullOrWhiteSpace(file) || string.IsNullOrWhiteSpace(interpreter) || string.IsNullOrWhiteSpace(content)
                ? null
                : new ReproductionScript(file!, interpreter!, content!, Text(root, "why") ?? string.Empty);
        }
        // A bad reply is an ordinary outcome: the gate decides what follows, rather than an
        // exception unwinding the run.
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning(ex, "Could not write a reproduction script.");
            return null;
        }
    }

    /// <summary>The model's JSON, or an empty element when the model sent none or it does not parse.</summary>
    private static JsonElement Parsed(string json)
    {
        try
        {
            // Clone detaches the element from the document, which is never disposed here, so the
            // value stays valid after this method returns.
            return string.IsNullOrWhiteSpace(json) ? default : JsonDocument.Parse(json).RootElement.Clone();
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>One model ask — the first, or the second once requested project files were shown.</summary>
    private static async Task<string> AskAsync(
        ReproductionScriptRequest request,
        string? shownFiles,
        ILLMProvider provider,
        CancellationToken cancellationToken)
    {
        // The second ask replaces the file list with the files read, and tells the model it cannot
        // ask again.
        string fileList = shownFiles is null
            ? ProjectFileRequests.Section(request.ProjectFiles ?? Array.Empty<string>())
            : "\nThe project files you asked to see (you cannot ask again - write the script or decline):\n"
              + shownFiles + "\n";
        LlmProviderResponse response = await provider.ExecuteAsync(
            new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                PromptType = PromptType.ExecutionPrompt,
                TemplateId = "write.reproduction-script.v1",
                Profile = LlmExecutionProfile.Structured,
                ResponseFormat = LlmResponseFormat.JsonObject,
                ThinkingLevel = ThinkingLevel.None,
                MaxCompletionTokens = 8000,
                Messages =
                [
                    new PromptMessage { Role = "system", Content = SystemPrompt },
                    new PromptMessage { Role = "user", Content = BuildUserMessage(request) + fileList },
                ],
            },
            cancellationToken).ConfigureAwait(false);
        // Structured providers return parsed JSON in Payload; others leave it unset and give the
        // text, so both end up as a string for the same parser.
        return response.Payload.ValueKind == JsonValueKind.Object
            ? response.Payload.GetRawText()
            : response.TextContent;
    }

    /// <summary>The prompt: objective, evidence, code under test, and the last attempt when there is one.</summary>
    internal static string BuildUserMessage(ReproductionScriptRequest request)
    {
        var builder = new StringBuilder();

        builder.AppendLine("What the user reported:");
        builder.AppendLine(request.Objective);

        if (request.Evidence.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("What the investigation established:");
            foreach (string line in request.Evidence)
            {
                builder.AppendLine(Bounded(line));
            }
        }

        if (!string.IsNullOrWhiteSpace(request.CodeUnderTest))
        {
            builder.AppendLine();
            builder.AppendLine("The code to call:");
            builder.AppendLine(Bounded(request.CodeUnderTest!));
        }

        // On a retry the judge's reason and the output come first, then the failed code, so the
        // model sees why it failed before the code it is revising.
        if (request.PreviousAttempt is { } previous)
        {
            builder.AppendLine();
            builder.AppendLine($"Your previous script ({previous.FileName}) failed, but not because of the reported problem:");
            builder.AppendLine(Bounded(request.PreviousAttemptOutput ?? string.Empty));
            builder.AppendLine("Its code:");
            builder.AppendLine(Bounded(previous.Content));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Truncates by UTF-16 length: a 15000-character section keeps its first 12000 characters and
    /// may split a surrogate pair at the cut.
    /// </summary>
    private static string Bounded(string text) => text.Length <= MaxSection ? text : text[..MaxSection];

    /// <summary>
    /// A property that is not a JSON string (a number, null, an array) reads as absent, and
    /// surrounding whitespace is trimmed.
    /// </summary>
    private static string? Text(JsonElement root, string name)
        => root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim()
            : null;
}
