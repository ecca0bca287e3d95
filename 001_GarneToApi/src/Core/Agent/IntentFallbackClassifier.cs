/*
 * Asks a language model to reclassify a request into one of a fixed set of intent names, but only
 * when the first classification has low confidence and the request points at specific repository
 * content. ClassifyAsync first checks ShouldAttemptFallback. It then builds a JSON-bodied prompt
 * in BuildPrompt, resolves a provider through LlmProviderSelectionResolver and the factory, and
 * hands the reply to TryParseResponse. A rejected gate or an unusable reply yields null rather
 * than a summary. AllowedIntents feeds both the prompt and the parser, so the model is shown the
 * same list its answer is checked against.
 */
using System.Linq;
using System.Text.Json;
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class IntentFallbackClassifier : IIntentFallbackClassifier
{
    /// <summary>
    /// Summaries at or above this skip the fallback entirely: a confidence of 0.79 can qualify,
    /// while 0.80 cannot.
    /// </summary>
    private const double ConfidenceThreshold = 0.80;
    private readonly ILLMProviderFactory _providerFactory;
    /// <summary>
    /// Never null after construction, because the constructor substitutes
    /// NullModelRoutingPolicyService.Instance when no routing service is supplied.
    /// </summary>
    private readonly IModelRoutingPolicyService _modelRoutingPolicyService;
    private readonly ILogger<IntentFallbackClassifier> _logger;

    public IntentFallbackClassifier(
        ILLMProviderFactory providerFactory,
        ILogger<IntentFallbackClassifier> logger,
        IModelRoutingPolicyService? modelRoutingPolicyService = null)
    {
        _providerFactory = providerFactory;
        _logger = logger;
        _modelRoutingPolicyService = modelRoutingPolicyService ?? NullModelRoutingPolicyService.Instance;
    }

    /// <summary>
    /// Returns null when the gate rejects the request or the reply cannot be parsed; otherwise
    /// returns the model's intent with a clamped confidence. Exceptions thrown by
    /// provider.ExecuteAsync are not caught here.
    /// </summary>
    public async Task<CanonicalIntentSummary?> ClassifyAsync(
        AgentRequest request,
        AgentIntent parsedIntent,
        CanonicalIntentSummary initialSummary,
        CancellationToken cancellationToken = default)
    {
        if (!ShouldAttemptFallback(request, parsedIntent, initialSummary))
        {
            return null;
        }

        var prompt = BuildPrompt(request, parsedIntent, initialSummary);
        // BuildPrompt sets Profile to Structured, so the Structured fallback here only matters if
        // that changes. The model picked by the routing policy is passed on as the preferred
        // model.
        var provider = _providerFactory.Create(
            LlmProviderSelectionResolver.Resolve(
                parsedIntent.UseLocal,
                prompt.Profile ?? LlmExecutionProfile.Structured,
                request.ProviderSelection,
                preferredModel: prompt.Model));
        var response = await provider.ExecuteAsync(prompt, cancellationToken);
        var classified = TryParseResponse(response);
        if (classified is null)
        {
            return null;
        }

        // Logged only on success, pairing the initial kind and confidence with the resolved ones.
        _logger.LogInformation(
            "Intent fallback classifier resolved scoped low-confidence request. initialKind={InitialKind} initialConfidence={InitialConfidence:0.00} resolvedKind={ResolvedKind} resolvedConfidence={ResolvedConfidence:0.00}",
            initialSummary.Kind,
            initialSummary.Confidence,
            classified.Kind,
            classified.Confidence);
        return classified;
    }

    /// <summary>
    /// Three checks run in order: confidence below the threshold, some scoped target, and an
    /// initial kind that is one of three reconsiderable kinds.
    /// </summary>
    private bool ShouldAttemptFallback(AgentRequest request, AgentIntent parsedIntent, CanonicalIntentSummary initialSummary)
    {
        if (initialSummary.Confidence >= ConfidenceThreshold)
        {
            return false;
        }

        // A non-blank path from either the request or the parsed intent, or any IDE action, counts
        // as scoped. Sections whose Path is blank do not count.
        var hasScopedTarget =
            !string.IsNullOrWhiteSpace(request.TargetPath) ||
            request.RelevantSections.Any(section => !string.IsNullOrWhiteSpace(section.Path)) ||
            !string.IsNullOrWhiteSpace(parsedIntent.TargetPath) ||
            parsedIntent.RelevantSections.Any(section => !string.IsNullOrWhiteSpace(section.Path)) ||
            parsedIntent.IdeAction is not null;
        if (!hasScopedTarget)
        {
            return false;
        }

        // The kind is compared ignoring case. A low-confidence "RepoModify" with a target path
        // returns false, because only these three kinds are reconsidered.
        return
            string.Equals(initialSummary.Kind, "GenerateStandaloneArtifact", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(initialSummary.Kind, "Explain", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(initialSummary.Kind, "RepoAnalysis", StringComparison.OrdinalIgnoreCase);
    }

    private LlmExecutionRequest BuildPrompt(AgentRequest request, AgentIntent parsedIntent, CanonicalIntentSummary initialSummary)
    {
        // Uses Objective when OriginalInput is null, empty or whitespace.
        var originalInput = string.IsNullOrWhiteSpace(parsedIntent.OriginalInput)
            ? parsedIntent.Objective
            : parsedIntent.OriginalInput;
        // Request sections come before parsed-intent sections, blank paths are dropped, duplicates
        // are removed ignoring case, and the list is capped at 12. For example, "src/A.cs" from
        // the request and "SRC/a.cs" from the intent yield the single entry "src/A.cs", because
        // Distinct keeps the first occurrence.
        var sections = request.RelevantSections
            .Select(section => section.Path)
            .Concat(parsedIntent.RelevantSections.Select(section => section.Path))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToArray();

        // The whole object becomes one JSON string sent as the user message. Default options apply
        // no naming policy, so property names such as originalInput and current_understanding
        // appear exactly as written. targetPath uses the request's value unless it is null, so an
        // empty request path still wins over the parsed one.
        var content = JsonSerializer.Serialize(new
        {
            originalInput,
            taskType = request.TaskType?.ToString() ?? "<none>",
            initialIntent = initialSummary.Kind,
            initialConfidence = initialSummary.Confidence,
            targetPath = request.TargetPath ?? parsedIntent.TargetPath,
            sections,
            allowedValues = AllowedIntents,
            instructions = new[]
            {
                "Choose RepoPlan for scoped write-capable requests that ask to inspect, improve, or make the minimum necessary changes and then validate.",
                "Choose RepoModify for direct scoped edit requests with a concrete requested change.",
                "Choose RepoAnalysis for scoped read-only investigation or yes/no code inspection questions.",
                "Choose Explain or ExampleOnly only for non-repo learning-style requests.",
                "Choose GenerateStandaloneArtifact only when the request is not really about existing repository code.",
                "Return only valid JSON matching the schema.",
                "Every response MUST include 'current_understanding' and 'action_rationale'. Together they are ONE short line in the user's chat, in plain words: the finding, then the move. 'current_understanding' = what you just found and what it means (max 160 characters, one sentence). 'action_rationale' = what you are doing next and what you expect it to tell you (max 110 characters, one clause). Shape to aim for: \"The discount takes off 10 instead of 10%, so 10% off 200 gives 190. Checking where the report gets the discount from.\" Name code only when it is the point. Each line must add new information — never parrot the request back, never reword your previous line, never open with filler. Your FIRST line should show what you understood the problem to BE before you announce any search. This is the user's live view of your work, NOT your private reasoning."
            },
            outputContract = new
            {
                intent = "RepoPlan | RepoModify | RepoAnalysis | Explain | ExampleOnly | GenerateStandaloneArtifact",
                confidence = "0.0-1.0",
                current_understanding = "string — SPEAK to the user (first person, contractions, reacting to what you see) in plain, everyday words and tell them what you just found, the way a colleague would say it out loud while working: ONE sentence, and only one. Hard limit 160 characters — if it is longer, cut it, do not split it. Say the concrete FINDING in terms of what the app does (which screen, which action, what happens to the user's data) and what it MEANS for the problem — whether it explains the symptom, rules something out, or changes where you are looking. Name code (a file, function or value) only when that name is the point, such as the exact cause of a bug or the thing about to change. Be crisp: no preamble, no restating what you just said in other words, no justifying your own process. Never open with throat-clearing like 'I have a clear picture now' or 'Let me dig into this' — lead with the finding itself. A bare label is not enough, but a paragraph is worse. It must DIFFER from your previous line and add new information — never parrot the request back or say generic things like 'gathering context'. This is what the user reads to follow your work, not your private reasoning.",
                action_rationale = "string — SPEAK to the user (first person, contractions): what you're doing next and why it follows from what you just found. ONE short clause. Hard limit 110 characters. Say which part of the app you are checking next and what you expect to learn, in plain words ('checking how the order screen loads its list to see whether it sorts it'). Do not repeat the finding you just stated, do not explain why the step is necessary, do not describe your coverage or process — just the move and what it should tell you."
            }
        }, new JsonSerializerOptions());

        // Assembled first so that SelectModel can route on it together with the parsed intent; its
        // messages are then reused in the execution request.
        var prompt = new StructuredPrompt
        {
            TaskType = TaskType.Generate,
            PromptType = PromptType.ExecutionPrompt,
            TemplateId = "intent.classification.v1",
            Messages =
            [
                new PromptMessage
                {
                    // This system message and the user JSON together make up the entire
                    // conversation sent to the model.
                    Role = "system",
                    Content = "You classify repository requests into one canonical intent. Return only JSON with intent and confidence. Never invent new intent names."
                },
                new PromptMessage
                {
                    Role = "user",
                    Content = content
                }
            ]
        };

        // JsonObject is requested so that the reply can arrive as a structured Payload, which
        // TryParseResponse checks first.
        return new LlmExecutionRequest
        {
            TaskType = TaskType.Generate,
            PromptType = prompt.PromptType,
            TemplateId = prompt.TemplateId,
            Messages = prompt.Messages,
            ResponseFormat = LlmResponseFormat.JsonObject,
            Profile = LlmExecutionProfile.Structured,
            Model = _modelRoutingPolicyService.SelectModel(prompt, parsedIntent)
        };
    }

    /// <summary>
    /// Prefers Payload when it is a JSON object and otherwise parses TextContent. A parse failure,
    /// a missing or non-string intent, or a name outside AllowedIntents all return null.
    /// </summary>
    private static CanonicalIntentSummary? TryParseResponse(LlmProviderResponse response)
    {
        JsonElement payload;
        if (response.Payload.ValueKind == JsonValueKind.Object)
        {
            payload = response.Payload;
        }
        else if (!string.IsNullOrWhiteSpace(response.TextContent))
        {
            try
            {
                using var document = JsonDocument.Parse(response.TextContent);
                // The clone is required because the document is disposed when this scope ends, and
                // an element still tied to it would no longer be readable afterwards.
                payload = document.RootElement.Clone();
            }
            catch
            {
                return null;
            }
        }
        else
        {
            return null;
        }

        if (!payload.TryGetProperty("intent", out var intentElement) || intentElement.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        // The name is kept as the model spelled it after trimming. Because the check below ignores
        // case, "repoplan" passes and is returned in lowercase.
        var intent = intentElement.GetString()?.Trim();
        if (string.IsNullOrWhiteSpace(intent) || !AllowedIntents.Contains(intent, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        // A missing or non-numeric confidence defaults to 0.5, and a JSON string such as "0.9"
        // also counts as non-numeric. Numbers are clamped to the unit range, so 1.3 becomes 1 and
        // -0.2 becomes 0.
        var confidence = payload.TryGetProperty("confidence", out var confidenceElement) && confidenceElement.ValueKind == JsonValueKind.Number && confidenceElement.TryGetDouble(out var parsedConfidence)
            ? Math.Clamp(parsedConfidence, 0, 1)
            : 0.5d;

        return new CanonicalIntentSummary
        {
            Kind = intent,
            Confidence = confidence
        };
    }

    /// <summary>
    /// Sent to the model as allowedValues and used by TryParseResponse as the whitelist; a name
    /// added here becomes both offered and accepted.
    /// </summary>
    private static readonly string[] AllowedIntents =
    [
        "RepoAnalysis",
        "RepoPlan",
        "RepoModify",
        "Explain",
        "ExampleOnly",
        "GenerateStandaloneArtifact"
    ];
}
