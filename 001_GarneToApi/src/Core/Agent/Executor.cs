/*
 * Runs one model call for an agent task and turns the reply into an ExecutionEnvelope.
 * ExecuteAsync calls the provider for the requested tier; when allowed, it tries the other tier
 * once after a failed call, then reads the reply with diff generation. ExecuteModifyParseOnlyAsync
 * makes one call on the intent's tier, with no fallback and no diff. Read turns a failed call into
 * a rejected envelope, finds the JSON object in the structured payload or the text, and picks the
 * result type by task type. Modify replies go through the sanitizer first and, when a diff is
 * wanted, through the diff service and quality scoring.
 */
using System.Text.Json;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Sends a structured prompt to the model and reads the one JSON object of its reply into the
/// result its task type expects: steps for a plan, edits for a modify, content otherwise. A reply
/// that is not that object is reported as a parse failure, a failed call as a rejection.
/// </summary>
public sealed class Executor : IAgentExecutor
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Matched by extension, dot included and case ignored, so both README.MD and a bare .env file
    /// count.
    /// </summary>
    private static readonly HashSet<string> NonCodeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".md", ".markdown", ".txt", ".rst", ".adoc", ".json", ".yaml", ".yml", ".xml", ".csv", ".ini", ".toml", ".env", ".config"
    };

    /// <summary>True for documents, data and configuration files, which an edit may write whole (empty search text).</summary>
    internal static bool IsNonCodeFile(string path) => NonCodeExtensions.Contains(Path.GetExtension(path));
    private readonly ILLMProviderFactory _providerFactory;
    private readonly IModifyResponseSanitizer _modifyResponseSanitizer;
    private readonly IDiffService _diffService;
    private readonly IPatchQualityScoringEngine _patchQualityScoringEngine;
    private readonly ILogger<Executor> _logger;

    public Executor(
        ILLMProviderFactory providerFactory,
        IModifyResponseSanitizer modifyResponseSanitizer,
        IDiffService diffService,
        IPatchQualityScoringEngine patchQualityScoringEngine,
        ILogger<Executor> logger)
    {
        _providerFactory = providerFactory;
        _modifyResponseSanitizer = modifyResponseSanitizer;
        _diffService = diffService;
        _patchQualityScoringEngine = patchQualityScoringEngine;
        _logger = logger;
    }

    public async Task<ExecutionEnvelope> ExecuteAsync(
        StructuredPrompt prompt,
        AgentIntent intent,
        bool useLocal = false,
        int attempt = 0,
        Func<AgentStreamEvent, Task>? onStream = null,
        CancellationToken cancellationToken = default,
        bool allowFallback = true)
    {
        var response = await CallAsync(prompt, useLocal, attempt, cancellationToken);
        // The fallback flips the tier once. Its response replaces the first even when it fails
        // too, and no third call is made.
        if (!response.Success && allowFallback)
        {
            _logger.LogWarning(
                "Model call failed ({FailureType}); trying the {Tier} provider once. taskType={TaskType}",
                response.FailureType, useLocal ? "managed" : "local", prompt.TaskType);
            response = await CallAsync(prompt, !useLocal, attempt, cancellationToken);
        }

        // Only this path builds diffs for Modify, so only its results carry diff, anchor and
        // quality facts.
        return Read(prompt.TaskType, attempt, response, intent, withDiff: true);
    }

    public async Task<ExecutionEnvelope> ExecuteModifyParseOnlyAsync(
        StructuredPrompt prompt,
        AgentIntent intent,
        bool saveDebugArtifact,
        int attempt,
        CancellationToken cancellationToken)
    {
        // Uses the tier the intent names, with no fallback and no diff; the edits are only parsed.
        var response = await CallAsync(prompt, intent.UseLocal, attempt, cancellationToken);
        var execution = Read(TaskType.Modify, attempt, response, intent);
        // Abbreviated search text cannot be matched against the file, so it is refused outright
        // and the caller may ask again with the exact lines.
        if (execution.Result is ModifyResult modify
            && modify.Edits.Any(edit => ModifyEditContentPolicy.ContainsPlaceholderAbbreviation(edit.Search)))
        {
            throw new InvalidDataException("The modify response used placeholder or abbreviated search text.");
        }

        return execution;
    }

    /// <summary>
    /// Every call asks for a JSON object reply. A call counts as a retry when the prompt is marked
    /// as one or the attempt number is above zero.
    /// </summary>
    private Task<LlmProviderResponse> CallAsync(StructuredPrompt prompt, bool useLocal, int attempt, CancellationToken cancellationToken)
        => _providerFactory.Create(useLocal).ExecuteAsync(new LlmExecutionRequest
        {
            TaskType = prompt.TaskType,
            PromptType = prompt.PromptType,
            TemplateId = prompt.TemplateId,
            Messages = prompt.Messages,
            Profile = prompt.ExecutionProfile,
            IsRetry = prompt.IsRetry || attempt > 0,
            MaxCompletionTokens = prompt.MaxCompletionTokens,
            ResponseFormat = LlmResponseFormat.JsonObject
        }, cancellationToken);

    private ExecutionEnvelope Read(TaskType taskType, int attempt, LlmProviderResponse response, AgentIntent intent, bool withDiff = false)
    {
        // A failed call is never parsed. It is marked rejected, with LlmProviderFailure as the
        // failure type when the provider gives none.
        if (!response.Success)
        {
            return new ExecutionEnvelope
            {
                TaskType = taskType,
                Attempt = attempt,
                ProviderResponse = response,
                IsRejected = true,
                FailureType = response.FailureType ?? "LlmProviderFailure",
                FailureMessage = $"The model call failed: {response.FailureType ?? "unknown failure"}.",
                ParseError = "The model call failed."
            };
        }

        if (!TryGetPayload(response, out var payload, out var error))
        {
            // No JSON object was found, so the envelope gets a default payload and the extractor's
            // error.
            return Unparsed(taskType, attempt, response, default, error);
        }

        try
        {
            // Task types other than Plan, Modify, Fix and Validate are read as GenerateResult.
            IAgentExecutionResult? result = taskType switch
            {
                TaskType.Plan => payload.Deserialize<PlanResult>(JsonOptions),
                TaskType.Modify => withDiff ? WithDiff(ReadModify(payload, intent, out error), intent) : ReadModify(payload, intent, out error),
                TaskType.Fix => payload.Deserialize<FixResult>(JsonOptions),
                TaskType.Validate => payload.Deserialize<ValidationResult>(JsonOptions),
                _ => payload.Deserialize<GenerateResult>(JsonOptions)
            };
            // A null result means the sanitizer refused the reply or the JSON was the null
            // literal. Sanitizer issues become the error when there are any, the generic schema
            // message otherwise.
            return result is null
                ? Unparsed(taskType, attempt, response, payload, error.Length > 0 ? error : "The reply did not match the required JSON schema.")
                : new ExecutionEnvelope
                {
                    TaskType = taskType,
                    Attempt = attempt,
                    ProviderResponse = response,
                    RawPayload = payload,
                    Result = result,
                    ParsedSuccessfully = true
                };
        }
        catch (JsonException ex)
        {
            // A payload that does not fit the result type keeps its JSON, with the serializer's
            // message as the error.
            return Unparsed(taskType, attempt, response, payload, ex.Message);
        }
    }

    private ModifyResult? ReadModify(JsonElement payload, AgentIntent intent, out string error)
    {
        // The sanitizer is told whether the intent creates a new file.
        var sanitized = _modifyResponseSanitizer.Sanitize(payload, intent.IsNewFileCreation);
        // Issues are kept even when the payload is valid, and they become the error if
        // deserialization later returns null.
        error = string.Join(" ", sanitized.Issues);
        if (!sanitized.IsValid)
        {
            return null;
        }

        if (sanitized.DeclaredNoEdits || sanitized.DeclaredAlreadySatisfied)
        {
            // A declared no-op becomes an empty edit list with NoChangesDetected, which WithDiff
            // then passes through untouched. The already_satisfied value wins over the model's
            // NoEditsReason.
            return new ModifyResult(Array.Empty<ModifyEdit>())
            {
                NoChangeReason = sanitized.DeclaredAlreadySatisfied ? "already_satisfied" : sanitized.NoEditsReason,
                NoChangesDetected = true
            };
        }

        // The sanitized payload is read, not the raw reply.
        return sanitized.Payload.Deserialize<ModifyResult>(JsonOptions);
    }

    /// <summary>
    /// The edits turned into the diff of the file they change, with its anchor facts, the source
    /// it was checked against and its quality score. Edits that cannot be placed keep the reason in
    /// DiffGenerationError, which the validator reports for a retry.
    /// </summary>
    private ModifyResult? WithDiff(ModifyResult? modify, AgentIntent intent)
    {
        if (modify is null || modify.Edits is not { Count: > 0 })
        {
            return modify;
        }

        DiffGenerationResult diff;
        try
        {
            // Only InvalidOperationException is turned into DiffGenerationError; other exceptions
            // propagate to the caller.
            diff = _diffService.Generate(intent, modify.Edits);
        }
        catch (InvalidOperationException ex)
        {
            return modify with { DiffGenerationError = ex.Message };
        }

        // Scored only when the diff has no conflict and changes something. Otherwise PatchQuality
        // is null and RequiresExplicitReview is false.
        var quality = diff.Conflict is null && !diff.NoChangesDetected
            ? _patchQualityScoringEngine.Score(intent, diff, modify.Edits)
            : null;
        return modify with
        {
            Diff = diff.UnifiedDiff ?? string.Empty,
            IsPartialUpdate = diff.IsPartialUpdate,
            PartialUpdateContent = diff.PartialUpdateContent,
            FallbackRequired = diff.FallbackRequired,
            FallbackReason = diff.FallbackReason,
            NoChangesDetected = diff.NoChangesDetected,
            UsedFullSectionFallback = diff.UsedFullSectionFallback,
            SourcePurpose = diff.SourceSection?.Purpose,
            TargetMemberName = diff.TargetMemberName,
            ExactAnchorMatch = diff.ExactAnchorMatch,
            AnchorStrategy = diff.AnchorStrategy,
            AnchorConfidence = diff.AnchorConfidence,
            HasStructureMismatch = diff.HasStructureMismatch,
            HasDuplicatedBlocks = diff.HasDuplicatedBlocks,
            OriginalLineCount = diff.OriginalLineCount,
            UpdatedLineCount = diff.UpdatedLineCount,
            DiffLineCount = diff.DiffLineCount,
            ChangedOldLineCount = diff.ChangedOldLineCount,
            ChangedNewLineCount = diff.ChangedNewLineCount,
            FileLineCount = diff.FileLineCount,
            Conflict = diff.Conflict,
            PatchQuality = quality,
            RequiresExplicitReview = quality?.RequiresExplicitReview ?? false,
            ValidationSourcePath = diff.SourceSection?.Path,
            ValidationSourcePurpose = diff.SourceSection?.Purpose,
            ValidationSourceStartLine = diff.SourceSection?.StartLine,
            ValidationSourceEndLine = diff.SourceSection?.EndLine,
            ValidationSourceContent = diff.SourceSection?.Content
        };
    }

    private static bool TryGetPayload(LlmProviderResponse response, out JsonElement payload, out string error)
    {
        error = string.Empty;
        // The structured payload is used only when it is an object with at least one property; an
        // empty {} falls through to the text.
        if (response.Payload.ValueKind == JsonValueKind.Object && response.Payload.EnumerateObject().Any())
        {
            payload = response.Payload;
            return true;
        }

        payload = default;
        if (!JsonResponseExtractor.TryExtractCompleteJsonObject(response.TextContent, out var json, out error))
        {
            return false;
        }

        using var document = JsonDocument.Parse(json);
        // Cloned because the document is disposed when the method returns, and elements of a
        // disposed document can no longer be read.
        payload = document.RootElement.Clone();
        return true;
    }

    /// <summary>
    /// An unparsed envelope is not marked rejected, so callers can tell a bad reply from a failed
    /// call.
    /// </summary>
    private static ExecutionEnvelope Unparsed(TaskType taskType, int attempt, LlmProviderResponse response, JsonElement payload, string error)
        => new()
        {
            TaskType = taskType,
            Attempt = attempt,
            ProviderResponse = response,
            RawPayload = payload,
            ParsedSuccessfully = false,
            ParseError = error
        };
}
