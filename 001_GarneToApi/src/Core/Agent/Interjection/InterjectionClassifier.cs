/*
 * Classifies a message the user sends mid-run. The interjection, the current objective and the
 * list of waiting tasks are sent to a provider on the fast profile, and a JSON reply is requested.
 * The short overload delegates to the full one with no waiting work. The full one resolves the
 * provider, makes the call and passes the reply to TryParse. Call failures other than cancellation
 * and credit exhaustion, and any reply TryParse rejects, become the same unavailability exception.
 * TryParse is static and works from the response alone, so parsing is independent of the provider
 * call.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Interjection;

/// <summary>
/// Asks the model what a message sent mid-run means for the run. A failed call or a reply that is
/// not a valid classification raises <see cref="IntentClassificationUnavailableException"/>; it is
/// never replaced by a guess.
/// </summary>
public sealed class InterjectionClassifier : IInterjectionClassifier
{
    /// <summary>
    /// The keys named in this prompt are exactly the ones TryParse reads, so renaming one here
    /// requires the same change there.
    /// </summary>
    private const string SystemPrompt =
        "You are an autonomous coding agent, currently mid-task. The user sent a message while you work. Decide what it means. " +
        "Return ONLY JSON {\"kind\":\"...\",\"confidence\":0..1,\"acknowledgement\":\"...\",\"placement\":null,\"targetId\":null,\"readOnlyPaths\":null}. " +
        "kind is one of: noteForLater (keep it in mind, keep working), stop (pause the run), answerNow (a quick question about what you are doing), " +
        "steerNow (change how the current task is done), nextTask (new work to do after this task), reorder (move a waiting task). " +
        "placement (nextTask, reorder): \"first\", \"end\", \"before:<id>\" or \"after:<id>\" of a waiting task. targetId (reorder): the waiting task's id. " +
        "readOnlyPaths (nextTask only): the workspace paths a new task that only reads would need; null when it may change anything. " +
        "acknowledgement: one short sentence telling the user what you will do.";

    private readonly ILLMProviderFactory _providerFactory;
    private readonly ILogger<InterjectionClassifier> _logger;

    public InterjectionClassifier(ILLMProviderFactory providerFactory, ILogger<InterjectionClassifier> logger)
    {
        _providerFactory = providerFactory;
        _logger = logger;
    }

    /// <summary>
    /// An empty array makes the waiting-task section read "none".
    /// </summary>
    public Task<InterjectionClassification> ClassifyAsync(
        string interjectionText,
        string currentObjective,
        bool useLocal = false,
        AgentProviderSelection? providerSelection = null,
        CancellationToken cancellationToken = default)
        => ClassifyAsync(interjectionText, currentObjective, Array.Empty<QueuedTask>(), useLocal, providerSelection, cancellationToken);

    public async Task<InterjectionClassification> ClassifyAsync(
        string interjectionText,
        string currentObjective,
        IReadOnlyList<QueuedTask> waitingWork,
        bool useLocal = false,
        AgentProviderSelection? providerSelection = null,
        CancellationToken cancellationToken = default)
    {
        // Each waiting task becomes a line such as "- q-1 (Waiting): add tests". The ids give the
        // model the values it may use in placement and targetId.
        var waiting = waitingWork.Count == 0
            ? "none"
            : string.Join("\n", waitingWork.Select(item => $"- {item.Id} ({item.State}): {item.Text}"));
        LlmProviderResponse response;
        try
        {
            // The provider is resolved from useLocal and the caller's provider selection, using
            // the Fast profile, the same profile the request carries.
            var provider = _providerFactory.Create(
                LlmProviderSelectionResolver.Resolve(useLocal, LlmExecutionProfile.Fast, providerSelection));
            response = await provider.ExecuteAsync(new LlmExecutionRequest
            {
                TaskType = TaskType.Generate,
                PromptType = PromptType.ExecutionPrompt,
                TemplateId = "interjection.classify.v1",
                ResponseFormat = LlmResponseFormat.JsonObject,
                Profile = LlmExecutionProfile.Fast,
                Messages = new List<PromptMessage>
                {
                    new() { Role = "system", Content = SystemPrompt },
                    new()
                    {
                        Role = "user",
                        Content = $"You are working on: {currentObjective}\n\nWaiting tasks:\n{waiting}\n\nThe user's message: {interjectionText}"
                    }
                }
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Credit exhaustion passes through as is instead of being wrapped below.
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Interjection classification call failed.");
            // Wraps the failure, keeping its message and the original as the inner exception;
            // cancellation bypasses this handler because of the filter.
            throw new IntentClassificationUnavailableException(ex.Message, ex);
        }

        // A null from TryParse means the reply was unusable, and it is reported as unavailability
        // rather than defaulted.
        return TryParse(response)
            ?? throw new IntentClassificationUnavailableException("the model's reply could not be read as a classification.");
    }

    /// <summary>
    /// Reads the payload when it is a JSON object, else the text as JSON. An unknown kind, or a
    /// placement or target that is not a readable identifier, gives null.
    /// </summary>
    internal static InterjectionClassification? TryParse(LlmProviderResponse response)
    {
        JsonElement payload;
        if (response.Payload.ValueKind == JsonValueKind.Object)
        {
            payload = response.Payload;
        }
        else
        {
            try
            {
                // Null text parses as an empty string, which throws JsonException and yields null.
                // Clone is needed because the document is disposed when this scope ends.
                using var document = JsonDocument.Parse(response.TextContent ?? string.Empty);
                payload = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                return null;
            }
        }

        // Enum.TryParse also accepts numeric strings, so a kind of "42" parses; the IsDefined
        // check rejects such values that name no member.
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("kind", out var kindElement) || kindElement.ValueKind != JsonValueKind.String ||
            !Enum.TryParse<InterjectionKind>(kindElement.GetString(), ignoreCase: true, out var kind) || !Enum.IsDefined(kind))
        {
            return null;
        }

        // Entries that are not strings are skipped, and a missing or non-array value gives null.
        var paths = payload.TryGetProperty("readOnlyPaths", out var pathsElement) && pathsElement.ValueKind == JsonValueKind.Array
            ? pathsElement.EnumerateArray().Where(path => path.ValueKind == JsonValueKind.String).Select(path => path.GetString()!).ToArray()
            : null;
        // Confidence defaults to 0.5 when missing or not a number, and is clamped, so 1.4 becomes
        // 1. ReadOnlyAccess is set only for NextTask with at least one path; an empty list leaves
        // it null.
        var classification = new InterjectionClassification
        {
            Kind = kind,
            Confidence = payload.TryGetProperty("confidence", out var confidence) && confidence.ValueKind == JsonValueKind.Number
                ? Math.Clamp(confidence.GetDouble(), 0, 1)
                : 0.5,
            Acknowledgement = Text(payload, "acknowledgement"),
            Placement = Text(payload, "placement"),
            TargetId = Text(payload, "targetId"),
            ReadOnlyAccess = kind == InterjectionKind.NextTask && paths is { Length: > 0 } ? new QueuedReadOnlyAccess(paths) : null
        };

        // Checks every validation attribute on the classification; any failure gives null, which
        // ClassifyAsync turns into the exception.
        return System.ComponentModel.DataAnnotations.Validator.TryValidateObject(classification, new ValidationContext(classification), null, validateAllProperties: true)
            ? classification
            : null;
    }

    /// <summary>
    /// A blank string reads as absent, so a placement of "  " becomes null instead of failing
    /// validation.
    /// </summary>
    private static string? Text(JsonElement payload, string name) =>
        payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!.Trim()
            : null;
}
