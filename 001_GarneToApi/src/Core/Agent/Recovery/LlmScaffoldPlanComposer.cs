/*
 * Turns a scaffold request, and optionally an approved design document, into at most eight plan
 * steps by asking a language model for JSON. ComposeAsync sends a system prompt and a user prompt
 * built by BuildPlanUserPrompt through a provider from the factory. It then hands the response to
 * ParseSteps, which reads the structured payload or, failing that, the raw text. Each kept step
 * carries its trimmed title and detail plus a backend or frontend half mapped by HalfOf. Any
 * exception other than exhausted managed credits is logged and becomes an empty plan, so callers
 * go on without a plan card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Asks the language model for a short, feature-grouped task plan for a scaffold request,
/// optionally following an approved design document.
/// </summary>
public sealed class LlmScaffoldPlanComposer : IScaffoldPlanComposer
{
    /// <summary>
    /// Caps both the step count the user prompt asks for and the number of steps ParseSteps keeps.
    /// SystemPrompt writes the 8 as a literal, so changing this value alone leaves the system
    /// prompt still saying 8.
    /// </summary>
    private const int MaxSteps = 8;
    /// <summary>
    /// Completion-token ceiling passed with every plan request.
    /// </summary>
    private const int MaxPlanTokens = 8000;
    private readonly GarneTo.Api.Infrastructure.LLM.ILLMProviderFactory _providerFactory;
    private readonly Microsoft.Extensions.Logging.ILogger<LlmScaffoldPlanComposer>? _logger;
    private readonly string _generationModel;

    private const string SystemPrompt =
        "You turn a software request into a concise, high-level TASK PLAN — the way an engineer sketches one before starting. " +
        "Group the work by FEATURE or MODULE (what the app does for the user), NOT by internal build phases or file types. " +
        "Order it sensibly (setup first, then the features, then wiring/running last if relevant). " +
        "Consolidate: if there are many small tasks, merge them into coherent groups so there are at most 8 steps total. " +
        "Each step has a short imperative or noun title (2-5 words) and a one-line detail. " +
        "When the app has both a server side and screens, each step also says which it builds: \"half\": \"backend\" for work on the server (data model, persistence, API endpoints, server-side rules and security), \"frontend\" for screens and what the user sees. " +
        "An app with screens always has frontend steps: the screens its users work with, taken from the request's or the design's user journeys - a plan of backend steps only ships an app with nothing to click. " +
        "Return ONLY minified JSON of the form {\"steps\":[{\"title\":\"...\",\"detail\":\"...\",\"half\":\"frontend\"}]}. No commentary.";

    public LlmScaffoldPlanComposer(
        GarneTo.Api.Infrastructure.LLM.ILLMProviderFactory providerFactory,
        IOptions<ScaffoldModelOptions>? modelOptions = null,
        Microsoft.Extensions.Logging.ILogger<LlmScaffoldPlanComposer>? logger = null)
    {
        _providerFactory = providerFactory;
        // With no options registered, or a null model in them, the default model of a fresh
        // ScaffoldModelOptions instance is used.
        _generationModel = modelOptions?.Value.GenerationModel ?? new ScaffoldModelOptions().GenerationModel;
        _logger = logger;
    }

    /// <summary>
    /// Builds the user prompt for plan composition. A present design document overrides
    /// the bare request: the plan follows the DOCUMENT point by point, titled with the
    /// document's own section titles, scoped by the request (which may ask for one part).
    /// </summary>
    internal static string BuildPlanUserPrompt(string objective, string? designDocument)
    {
        // A missing or whitespace-only design document counts as absent, and the prompt is then
        // just the request plus the step cap.
        if (string.IsNullOrWhiteSpace(designDocument))
            return $"Request:\n{objective}\n\nReturn the plan JSON (max {MaxSteps} steps, feature/module-grouped).";

        // The instructions come first, then the document between marker lines, then the request
        // last, so the model reads the scoping rules before the document they apply to.
        return
            "The user has an approved design document for this application, below. THE REQUEST DECIDES HOW MUCH OF THE DESIGN THIS BUILD COVERS. " +
            "When it asks for part of the design - a proof of concept of its riskiest part, one module, one feature - build exactly that part, completely and working, " +
            "with the design's own technology, structure and names, with tests that prove that part works (for a risk, tests that exercise the risk itself), " +
            "plus only the minimum around it needed to run and test it. When it asks for the application, build all of it. " +
            "The design decides HOW each part is built; never swap its stack or structure for defaults. " +
            "For the part you build, your plan must FOLLOW THE DESIGN POINT BY POINT: one step per implementable point the document defines, in the document's own order, titled with the document's own wording for that point so the user can read the plan against the document. " +
            "Do not invent steps the document does not describe, do not reorder it, and do not merge two of its points into one step unless the document itself treats them together.\n\n" +
            "--- DESIGN DOCUMENT ---\n" + designDocument + "\n--- END DESIGN DOCUMENT ---\n\n" +
            $"Request:\n{objective}\n\nReturn the plan JSON (max {MaxSteps} steps).";
    }

    public async System.Threading.Tasks.Task<IReadOnlyList<ScaffoldPlanStep>> ComposeAsync(
        string objective,
        System.Threading.CancellationToken cancellationToken = default,
        string? designDocument = null)
    {
        // A blank objective returns an empty plan without calling the model.
        if (string.IsNullOrWhiteSpace(objective))
            return Array.Empty<ScaffoldPlanStep>();

        var provider = _providerFactory.Create(false);
        // Asks for a JSON-object response with the structured profile and low thinking. ParseSteps
        // still falls back to the text content when the payload is not an object.
        var context = new GarneTo.Api.Infrastructure.LLM.Models.LlmExecutionRequest
        {
            TaskType = GarneTo.Api.Core.Agent.Models.TaskType.Generate,
            PromptType = GarneTo.Api.Core.Agent.Models.PromptType.ExecutionPrompt,
            TemplateId = "scaffold.plan.v1",
            Model = _generationModel,
            Profile = GarneTo.Api.Infrastructure.LLM.LlmExecutionProfile.Structured,
            ResponseFormat = GarneTo.Api.Infrastructure.LLM.Models.LlmResponseFormat.JsonObject,
            ThinkingLevel = GarneTo.Api.Infrastructure.LLM.Models.ThinkingLevel.Low,
            MaxCompletionTokens = MaxPlanTokens,
            Messages =
            [
                new GarneTo.Api.Core.Agent.Models.PromptMessage { Role = "system", Content = SystemPrompt },
                new GarneTo.Api.Core.Agent.Models.PromptMessage { Role = "user", Content = BuildPlanUserPrompt(objective, designDocument) },
            ],
        };

        try
        {
            var response = await provider.ExecuteAsync(context, cancellationToken).ConfigureAwait(false);
            return ParseSteps(response);
        }
        catch (GarneTo.Api.Infrastructure.LLM.Cloud.ManagedCreditsExhaustedException)
        {
            // Exhausted credits are rethrown so the caller sees them rather than a silently empty
            // plan.
            throw;
        }
        catch (Exception ex)
        {
            // Every other exception, cancellation included, is logged and yields an empty list.
            _logger?.LogWarning(ex, "Scaffold plan composition failed; proceeding without a plan card.");
            return Array.Empty<ScaffoldPlanStep>();
        }
    }

    /// <summary>The stage a plan step declares it builds; null for an unknown token.</summary>
    internal static ScaffoldStageComponent? HalfOf(string? declared) => declared?.Trim().ToLowerInvariant() switch
    {
        "backend" => ScaffoldStageComponent.Backend,
        "frontend" => ScaffoldStageComponent.Frontend,
        _ => null,
    };

    internal static string SystemPromptForTest => SystemPrompt;

    private IReadOnlyList<ScaffoldPlanStep> ParseSteps(GarneTo.Api.Infrastructure.LLM.Models.LlmProviderResponse response)
    {
        try
        {
            // Uses the provider's payload when it is already a JSON object. Otherwise it parses
            // TextContent, which may throw into the catch below.
            var root = response.Payload.ValueKind == JsonValueKind.Object ? response.Payload : ParseText(response.TextContent);
            // Anything but an object whose "steps" property is an array gives an empty plan, for
            // example {"steps":{}} or a top-level array.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("steps", out var steps) || steps.ValueKind != JsonValueKind.Array)
                return Array.Empty<ScaffoldPlanStep>();

            var result = new List<ScaffoldPlanStep>();
            foreach (var item in steps.EnumerateArray())
            {
                // Non-object items, such as a bare string in the array, are skipped rather than
                // failing the whole plan.
                if (item.ValueKind != JsonValueKind.Object) continue;
                var title = GetString(item, "title");
                // A title that is missing, blank or not a string drops the step. The detail is
                // optional, and an unknown half becomes null.
                if (string.IsNullOrWhiteSpace(title)) continue;
                result.Add(new ScaffoldPlanStep(title.Trim(), GetString(item, "detail")?.Trim(), HalfOf(GetString(item, "half"))));
                // Stops at the eighth kept step, so a response with ten valid items yields only
                // the first eight. Skipped items do not count toward the cap.
                if (result.Count >= MaxSteps) break;
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Scaffold plan response could not be parsed.");
            return Array.Empty<ScaffoldPlanStep>();
        }
    }

    private static JsonElement ParseText(string? text)
    {
        // Blank text returns a default element whose ValueKind is Undefined, which the object
        // check in ParseSteps then rejects.
        if (string.IsNullOrWhiteSpace(text)) return default;
        using var document = JsonDocument.Parse(text);
        // The clone is needed because the document is disposed when this method returns; without
        // it, the returned element would point into released memory.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Returns null when the property is missing or not a string. For example, "title": 5 gives
    /// null, and that step is then skipped.
    /// </summary>
    private static string? GetString(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
