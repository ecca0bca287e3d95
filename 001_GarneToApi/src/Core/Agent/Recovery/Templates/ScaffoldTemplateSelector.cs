/*
 * Chooses a scaffold template for a request by keeping registry templates that are enabled, have
 * their required tools available and match the requested depth, then scoring each by how many of
 * its manifest terms occur in the lowercased objective text. Evaluate returns a decision holding
 * the winner, at most two top candidates, an ambiguity flag and a reason, and Select only takes
 * its winner. A non-blank pinned template id skips scoring. GetDomainChoices builds a short menu
 * led by a fixed list of preferred ids.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json.Nodes;

namespace GarneTo.Api.Core.Agent.Recovery.Templates;

public sealed class ScaffoldTemplateSelector(
    IScaffoldTemplateRegistry registry,
    IScaffoldToolAvailability tools,
    IOptions<ScaffoldTemplateOptions>? options = null,
    ILogger<ScaffoldTemplateSelector>? logger = null,
    IOptions<ScaffoldStackPolicyOptions>? stackPolicy = null) : IScaffoldTemplateSelector
{
    /// <summary>
    /// Missing options fall back to default instances, so both option sets are read once here and
    /// never null afterwards.
    /// </summary>
    private readonly ScaffoldTemplateOptions _options = options?.Value ?? new ScaffoldTemplateOptions();
    private readonly ScaffoldStackPolicyOptions _stackPolicy = stackPolicy?.Value ?? new ScaffoldStackPolicyOptions();

    public ScaffoldTemplate? Select(ScaffoldTemplateSelectionRequest request)
        => Evaluate(request).Selected;

    public IReadOnlyList<ScaffoldTemplate> GetDomainChoices(string? appDepth = null)
    {
        // Any depth other than "poc" or "full" becomes null, which turns the depth filter off.
        var depth = NormalizeDepth(appDepth);
        var available = registry.GetAll()
            .Where(template => template.Manifest.Enabled)
            .Where(HasRequiredTools)
            .Where(template => depth is null || string.Equals(template.Manifest.Depth, depth, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(template => template.Manifest.Id, StringComparer.OrdinalIgnoreCase);
        var preferred = PreferredDomainChoiceIds
            .Where(available.ContainsKey)
            .Select(id => available[id])
            .ToList();
        // With at least four preferred templates found, only those are returned; for example, four
        // of the six ids present gives a four-item menu.
        if (preferred.Count >= PreferredDomainChoiceIds.Length || preferred.Count >= 4)
        {
            return preferred;
        }

        var usedCategories = preferred
            .Select(template => template.Manifest.Category)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Otherwise the list is padded to six at most: three preferred found means Take(3) further
        // templates.
        preferred.AddRange(
            available.Values
                .Where(template => !preferred.Contains(template))
                .Where(template => usedCategories.Add(template.Manifest.Category))
                .OrderByDescending(template => template.Manifest.Priority)
                .ThenBy(template => template.Manifest.DisplayName, StringComparer.OrdinalIgnoreCase)
                .Take(6 - preferred.Count));
        return preferred;
    }

    public ScaffoldTemplateSelectionDecision Evaluate(ScaffoldTemplateSelectionRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.TemplateId))
        {
            // A missing, disabled or tool-lacking pinned template yields a null selection; a found
            // one is reported with score int.MaxValue and is never marked ambiguous.
            var template = registry.Get(request.TemplateId) is { Manifest.Enabled: true } pinned && HasRequiredTools(pinned)
                ? pinned
                : null;
            return new ScaffoldTemplateSelectionDecision(
                template,
                template is null ? [] : [new ScaffoldTemplateSelectionCandidate(template, int.MaxValue)],
                false,
                template is null ? "The pinned template is unavailable." : "The caller pinned the template explicitly.");
        }

        // Lowercasing here and in Contains makes every term match a case-insensitive substring
        // test.
        var objective = request.Objective.Trim().ToLowerInvariant();
        var depth = NormalizeDepth(request.AppDepth);
        // Only templates passing the stack policy can be picked automatically; pinning above is
        // not subject to it.
        var releasedTemplates = ScaffoldStackPolicy.AutoSelectable(
            registry.GetAll().Where(template => template.Manifest.Enabled).ToArray(),
            _stackPolicy,
            logger);
        var candidates = releasedTemplates
            .Where(HasRequiredTools)
            .Where(template => depth is null || string.Equals(template.Manifest.Depth, depth, StringComparison.OrdinalIgnoreCase))
            .Where(template => !template.Manifest.ExcludeKeywords.Any(term => Contains(objective, term)))
            .Select(template => new
            {
                Template = template,
                Score = Score(template.Manifest, objective, depth)
            })
            .Where(candidate => candidate.Score > 0)
            .OrderByDescending(candidate => candidate.Score)
            .ThenByDescending(candidate => candidate.Template.Manifest.Priority)
            .ThenBy(candidate => candidate.Template.Manifest.Id, StringComparer.OrdinalIgnoreCase)
            .Select(candidate => new ScaffoldTemplateSelectionCandidate(candidate.Template, candidate.Score))
            .ToArray();

        // Falling back still returns up to two candidates so the caller can show what came
        // closest.
        if (candidates.Length == 0 || candidates[0].Score < _options.MinimumSelectionScore)
        {
            var bestScore = candidates.FirstOrDefault()?.Score ?? 0;
            var reason = $"No template met the minimum confidence score {_options.MinimumSelectionScore}; best score was {bestScore}.";
            logger?.LogInformation(
                "Scaffold template selection fell back. {Reason} Objective={Objective}",
                reason,
                request.Objective);
            return new ScaffoldTemplateSelectionDecision(null, candidates.Take(2).ToArray(), false, reason);
        }

        // Scores 130 and 115 with a delta of 15 differ by 15, which counts as ambiguous, so
        // nothing is selected and the caller is asked to clarify.
        var ambiguous = candidates.Length > 1 &&
                        candidates[0].Score - candidates[1].Score <= _options.AmbiguityScoreDelta;
        if (ambiguous)
        {
            var reason = $"Top templates '{candidates[0].Template.Manifest.Id}' ({candidates[0].Score}) and '{candidates[1].Template.Manifest.Id}' ({candidates[1].Score}) are within {_options.AmbiguityScoreDelta} points.";
            logger?.LogInformation(
                "Scaffold template selection needs clarification. {Reason} Objective={Objective}",
                reason,
                request.Objective);
            return new ScaffoldTemplateSelectionDecision(null, candidates.Take(2).ToArray(), true, reason);
        }

        var selected = candidates[0];
        var selectedReason = $"Selected '{selected.Template.Manifest.Id}' with score {selected.Score}; runner-up score was {(candidates.Length > 1 ? candidates[1].Score : 0)}.";
        logger?.LogInformation(
            "Scaffold template selected. {Reason} Objective={Objective}",
            selectedReason,
            request.Objective);
        return new ScaffoldTemplateSelectionDecision(selected.Template, candidates.Take(2).ToArray(), false, selectedReason);
    }

    private bool HasRequiredTools(ScaffoldTemplate template)
        => template.Manifest.RequiredTools.All(tools.IsAvailable);

    private static int Score(ScaffoldTemplateManifest manifest, string objective, string? depth)
    {
        // Weights: each stack term 100, keyword 15, app type 12, plus 30 for a depth match; one
        // stack and two keywords at matching depth give 100 + 30 + 30 = 160.
        var score = manifest.MatchStacks.Count(term => Contains(objective, term)) * 100;
        score += manifest.MatchKeywords.Count(term => Contains(objective, term)) * 15;
        score += manifest.AppTypes.Count(term => Contains(objective, term)) * 12;
        if (depth is not null && string.Equals(manifest.Depth, depth, StringComparison.OrdinalIgnoreCase))
        {
            score += 30;
        }

        if (manifest.Scope.Frontend && Contains(objective, "frontend"))
        {
            score += 10;
        }

        // Templates without a backend gain 20 when the objective asks for no backend or frontend
        // only.
        if (!manifest.Scope.Backend &&
            (Contains(objective, "no backend") || Contains(objective, "frontend only")))
        {
            score += 20;
        }

        return score;
    }

    private static bool Contains(string objective, string term)
        => !string.IsNullOrWhiteSpace(term) &&
           objective.Contains(term.Trim().ToLowerInvariant(), StringComparison.Ordinal);

    private static string? NormalizeDepth(string? depth)
    {
        var normalized = depth?.Trim().ToLowerInvariant();
        // Returns the trimmed lowercase form, so later comparisons see "poc" or "full" only.
        return normalized is "poc" or "full" ? depth!.Trim().ToLowerInvariant() : null;
    }

    /// <summary>
    /// The order of these ids sets the order of the preferred part of the domain menu.
    /// </summary>
    private static readonly string[] PreferredDomainChoiceIds =
    [
        "inventory-orders",
        "crm-leads",
        "school-admission",
        "business-app",
        "ecommerce-admin",
        "booking-appointments"
    ];
}

/// <summary>
/// Describes a template applied into an app directory, with its commands, copied files and existing
/// pages and routes; the last three fields are optional and default to null.
/// </summary>
public sealed record ScaffoldTemplateApplyResult(
    string TemplateId,
    string DisplayName,
    string AppDirectory,
    string InstallCommand,
    string DevCommand,
    string BuildCommand,
    IReadOnlyList<string> ComponentInventory,
    IReadOnlyList<string> CopiedFiles,
    ScaffoldTemplateScope Scope,
    IReadOnlyList<ScaffoldAppliedModule> AppliedModules,
    IReadOnlyList<string> DomainEntities,
    IReadOnlyList<string> ExistingPages,
    IReadOnlyList<string> ExistingRoutes,
    string? DataAccess = null,
    string? DevStack = null,
    IReadOnlyList<string>? BuildRules = null);
