/*
 * Chooses a starter template for a new app, or none. Registered templates are first filtered down
 * to those that are enabled, allowed for automatic selection by the stack policy, runnable with
 * the available tools and matching the requested depth. A model then picks from a
 * one-line-per-template catalog and returns an id or "none", plus whether the template's own
 * screens are the requested app. "none" becomes the generic-app shell when that shell is usable,
 * and null otherwise. A known id returns that candidate together with the model's judgement. An
 * unknown id, an unusable reply or an exception other than credits exhaustion falls back to the
 * keyword selector and then to the generic shell. ScreensAreTheApp can be true only on the
 * known-id path.
 */
namespace GarneTo.Api.Core.Agent.Recovery.Templates;

using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;

/// <summary>
/// Implementers that only provide SelectAsync inherit the default ChooseAsync, which never claims
/// the template's screens are the app.
/// </summary>
public interface ILlmScaffoldTemplateSelector
{
    /// <summary>
    /// Chooses the template for this objective, or null to build from scratch.
    /// </summary>
    Task<ScaffoldTemplate?> SelectAsync(
        string? objective,
        string? appDepth,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// SelectAsync plus the judgement whether the chosen template's own screens are the app
    /// the user asked for. The default implementation only selects and reports false.
    /// </summary>
    async Task<ScaffoldTemplateChoice> ChooseAsync(
        string? objective,
        string? appDepth,
        CancellationToken cancellationToken = default)
    {
        // The default body depends on SelectAsync being implemented on its own, without calling
        // back into ChooseAsync.
        var template = await SelectAsync(objective, appDepth, cancellationToken)
            .ConfigureAwait(false);
        return new ScaffoldTemplateChoice(template, ScreensAreTheApp: false);
    }
}

/// <summary>
/// The selected template together with the judgement made while selecting it.
/// </summary>
/// <param name="Template">The chosen template, or null to build from scratch.</param>
/// <param name="ScreensAreTheApp">
/// True only when the template's own screens are the app the user asked for.
/// </param>
public sealed record ScaffoldTemplateChoice(
    ScaffoldTemplate? Template,
    bool ScreensAreTheApp);

public sealed class LlmScaffoldTemplateSelector : ILlmScaffoldTemplateSelector
{
    /// <summary>
    /// Upper bound on completion tokens for the selection call, which runs at low thinking level
    /// and asks for a short JSON object.
    /// </summary>
    private const int MaxTokens = 4000;
    private const string GenericFallbackId = "generic-app";
    /// <summary>
    /// Compared ignoring case, so "None" or "NONE" from the model also means no specific template.
    /// </summary>
    private const string NoneId = "none";

    private const string SystemPrompt =
        "You choose the best STARTER TEMPLATE for a new app the user described — the judgement an engineer makes when picking a boilerplate. " +
        "Pick a template ONLY if it genuinely matches the KIND of app requested — its purpose and primary screens — not merely because a word overlaps. " +
        "A starter that is the WRONG kind of app (for example a business / CRUD admin dashboard when the request is a kanban board, a chat app, a game, an editor, a calendar, or a landing page) is WORSE than starting fresh, because the user would get an app that is not what they asked for. " +
        "When no template truly fits, return \"none\" — a from-scratch build is preferred over a mismatched template. " +
        "Prefer a strong, specific match; never settle for a loose one. " +
        "Also say whether the template's OWN screens are the app the user asked for (screensAreTheApp): true only when the request is that same kind of app and its primary screens are the ones the user would expect to see first; false when it is a sound starting point whose screens will be replaced by the user's own. " +
        "Return ONLY minified JSON: {\"templateId\":\"<one of the given ids, or 'none'>\",\"screensAreTheApp\":true|false,\"confidence\":0.0-1.0,\"reason\":\"<one line>\"}. " +
        "Never invent an id.";

    private readonly ScaffoldStackPolicyOptions _stackPolicy;
    private readonly IScaffoldTemplateRegistry _registry;
    private readonly IScaffoldToolAvailability _tools;
    private readonly ILLMProviderFactory _providerFactory;
    private readonly IScaffoldTemplateSelector _keywordFallback;
    private readonly string _model;
    private readonly ILogger<LlmScaffoldTemplateSelector>? _logger;

    public LlmScaffoldTemplateSelector(
        IScaffoldTemplateRegistry registry,
        IScaffoldToolAvailability tools,
        ILLMProviderFactory providerFactory,
        IScaffoldTemplateSelector keywordFallback,
        IOptions<ScaffoldModelOptions>? modelOptions = null,
        ILogger<LlmScaffoldTemplateSelector>? logger = null,
        IOptions<ScaffoldStackPolicyOptions>? stackPolicy = null)
    {
        // When no options are registered, a default policy instance is used, so candidate
        // filtering still runs.
        _stackPolicy = stackPolicy?.Value ?? new ScaffoldStackPolicyOptions();
        _registry = registry;
        _tools = tools;
        _providerFactory = providerFactory;
        _keywordFallback = keywordFallback;
        // Falls back to the default GenerationModel of a fresh options object when no options are
        // supplied.
        _model = modelOptions?.Value.GenerationModel ?? new ScaffoldModelOptions().GenerationModel;
        _logger = logger;
    }

    public async Task<ScaffoldTemplate?> SelectAsync(
        string? objective,
        string? appDepth,
        CancellationToken cancellationToken = default)
    {
        // SelectAsync delegates to this class's own ChooseAsync. If that override were removed,
        // the interface default would call SelectAsync again and recurse without end.
        var choice = await ChooseAsync(objective, appDepth, cancellationToken).ConfigureAwait(false);
        return choice.Template;
    }

    public async Task<ScaffoldTemplateChoice> ChooseAsync(
        string? objective,
        string? appDepth,
        CancellationToken cancellationToken = default)
    {
        // A blank objective returns no template before any registry, model or keyword lookup.
        if (string.IsNullOrWhiteSpace(objective))
        {
            return new ScaffoldTemplateChoice(null, false);
        }

        // Only "poc" and "full" survive normalization. For example " Full " becomes "full", which
        // filters by depth, while "mvp" becomes null, which disables the depth filter.
        var depth = NormalizeDepth(appDepth);
        // Disabled templates are removed before the stack policy sees the list. Tool availability
        // and depth are then checked on what the policy allows.
        var candidates = ScaffoldStackPolicy.AutoSelectable(
                _registry.GetAll().Where(template => template.Manifest.Enabled).ToArray(),
                _stackPolicy,
                _logger)
            .Where(template => template.Manifest.RequiredTools.All(_tools.IsAvailable))
            .Where(template => depth is null
                || string.Equals(template.Manifest.Depth, depth, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (candidates.Count == 0)
        {
            // With no candidates the model is not asked, and the result may still be null when the
            // generic shell is itself unusable.
            return new ScaffoldTemplateChoice(GetGenericFallback(), false);
        }

        try
        {
            var answer = await AskModelAsync(objective, candidates, cancellationToken).ConfigureAwait(false);
            // The answer is null when the reply had no usable templateId, and that case falls
            // through to keyword selection.
            var chosen = answer?.TemplateId;
            if (!string.IsNullOrWhiteSpace(chosen))
            {
                if (string.Equals(chosen, NoneId, StringComparison.OrdinalIgnoreCase))
                {
                    // Choosing "none" still prefers the shipped generic shell over a bare
                    // from-scratch build.
                    var generic = GetGenericFallback();
                    if (generic is not null)
                    {
                        _logger?.LogInformation(
                            "No specific template fits; using the generic application shell. objective={Objective}",
                            objective);
                        return new ScaffoldTemplateChoice(generic, false);
                    }

                    _logger?.LogInformation(
                        "Model chose to scaffold from scratch (no template fits and the shipped generic shell is unavailable). objective={Objective}",
                        objective);
                    return new ScaffoldTemplateChoice(null, false);
                }

                // Matching is against the filtered candidates only, so an id of a registered but
                // filtered-out template is treated as unknown.
                var selected = candidates.FirstOrDefault(template =>
                    string.Equals(template.Manifest.Id, chosen, StringComparison.OrdinalIgnoreCase));
                if (selected is not null)
                {
                    _logger?.LogInformation(
                        "Model selected scaffold template '{TemplateId}'. objective={Objective}",
                        selected.Manifest.Id,
                        objective);
                    // The answer is non-null here because chosen came from it.
                    return new ScaffoldTemplateChoice(selected, answer!.Value.ScreensAreTheApp);
                }

                _logger?.LogWarning(
                    "Model returned an unknown template id '{Chosen}'; falling back to keyword selection.",
                    chosen);
            }
        }
        catch (ManagedCreditsExhaustedException)
        {
            // Credit exhaustion propagates; every other exception, including JSON parse failures
            // from ParseText, falls back below.
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Model template selection failed; falling back to keyword selection.");
        }

        // The keyword selector gets the raw appDepth rather than the normalized one. Its null
        // result falls to the generic shell, which can also be null.
        return new ScaffoldTemplateChoice(
            _keywordFallback.Select(new ScaffoldTemplateSelectionRequest(objective, null, appDepth)) ?? GetGenericFallback(),
            false);
    }

    /// <summary>
    /// Returns generic-app only when it is registered, enabled and has all its required tools.
    /// Unlike the candidates, it skips the stack policy and depth filters.
    /// </summary>
    private ScaffoldTemplate? GetGenericFallback()
    {
        var template = _registry.Get(GenericFallbackId);
        if (template?.Manifest is { Enabled: true }
            && template.Manifest.RequiredTools.All(_tools.IsAvailable))
        {
            return template;
        }

        return null;
    }

    private async Task<(string TemplateId, bool ScreensAreTheApp)?> AskModelAsync(
        string objective,
        IReadOnlyList<ScaffoldTemplate> candidates,
        CancellationToken cancellationToken)
    {
        // Each candidate becomes one line, e.g. "- id: crm | name: CRM | Customer tracker | best
        // for app types: general | frontend + backend".
        var catalog = new StringBuilder();
        foreach (var template in candidates)
        {
            var manifest = template.Manifest;
            // The Database flag matters only when Backend is true; a template without a backend is
            // labelled "frontend only" whatever its Database flag.
            var scope = manifest.Scope.Backend
                ? manifest.Scope.Database ? "frontend + backend + database" : "frontend + backend"
                : "frontend only";
            // A blank SimpleDescription is replaced by the manifest Category.
            var summary = string.IsNullOrWhiteSpace(manifest.SimpleDescription)
                ? manifest.Category
                : manifest.SimpleDescription;
            catalog.Append("- id: ").Append(manifest.Id)
                .Append(" | name: ").Append(manifest.DisplayName)
                .Append(" | ").Append(summary)
                .Append(" | best for app types: ")
                .Append(manifest.AppTypes.Count > 0 ? string.Join(", ", manifest.AppTypes) : "general")
                .Append(" | ").Append(scope)
                .Append('\n');
        }

        // The provider comes straight from the injected factory here, with no DI scope, unlike the
        // backend stack selector.
        var provider = _providerFactory.Create(false);
        var request = new LlmExecutionRequest
        {
            TaskType = TaskType.Generate,
            PromptType = PromptType.ExecutionPrompt,
            TemplateId = "scaffold.template_select.v1",
            Model = _model,
            Profile = LlmExecutionProfile.Structured,
            ResponseFormat = LlmResponseFormat.JsonObject,
            ThinkingLevel = ThinkingLevel.Low,
            MaxCompletionTokens = MaxTokens,
            Messages =
            [
                new PromptMessage { Role = "system", Content = SystemPrompt },
                new PromptMessage
                {
                    Role = "user",
                    Content = $"User's app request:\n{objective}\n\n"
                        + $"Available starter templates:\n{catalog}\n"
                        + "Return the JSON now: {\"templateId\":\"<one id above, or 'none'>\",\"screensAreTheApp\":true|false,\"confidence\":0.0-1.0,\"reason\":\"...\"}.",
                },
            ],
        };

        var response = await provider.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
        // A structured payload is preferred; otherwise the raw text is parsed, and malformed text
        // throws out to ChooseAsync's catch.
        var root = response.Payload.ValueKind == JsonValueKind.Object
            ? response.Payload
            : ParseText(response.TextContent);

        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("templateId", out var templateId)
            && templateId.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(templateId.GetString()))
        {
            // Only a JSON boolean true counts, so a missing key or the string "true" gives false.
            var screensAreTheApp = root.TryGetProperty("screensAreTheApp", out var screens)
                && screens.ValueKind == JsonValueKind.True;
            // The id is trimmed so " crm " still matches a candidate, which ChooseAsync compares
            // ignoring case.
            return (templateId.GetString()!.Trim(), screensAreTheApp);
        }

        return null;
    }

    private static JsonElement ParseText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            // A default JsonElement has ValueKind Undefined, so the object check in AskModelAsync
            // fails and it returns null.
            return default;
        }

        using var document = JsonDocument.Parse(text);
        // Clone detaches the element from the document, which is disposed on return. Without it
        // the returned element would point into released memory.
        return document.RootElement.Clone();
    }

    private static string? NormalizeDepth(string? depth)
    {
        var normalized = depth?.Trim().ToLowerInvariant();
        // Any other value, including null or blank, yields null, which means no depth filter.
        return normalized is "poc" or "full" ? normalized : null;
    }
}
