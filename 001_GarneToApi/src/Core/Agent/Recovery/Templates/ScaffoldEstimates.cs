/*
 * Builds the two depth choices, prototype and full app, shown when estimating cost. For each depth
 * it asks the template selector which template the objective would get and reads that manifest's
 * minute ranges. The prototype falls back to the registry's default template, and the full app
 * falls back to configured minute ranges. FormatRange turns a two-number range into the text used
 * in each description.
 */
using Microsoft.Extensions.Options;

namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>One depth option in the cost-estimation UI.</summary>
public sealed record ScaffoldDepthEstimate(
    string Depth,
    string Label,
    string Description,
    string? TemplateId,
    int[] FirstPreviewMinutes,
    int[] CompleteMinutes);

public sealed class ScaffoldEstimateService : IScaffoldEstimateService
{
    private readonly IScaffoldTemplateRegistry _registry;
    private readonly IScaffoldTemplateSelector _selector;
    private readonly ScaffoldTemplateOptions _options;

    public ScaffoldEstimateService(
        IScaffoldTemplateRegistry registry,
        IScaffoldTemplateSelector selector,
        IOptions<ScaffoldTemplateOptions> options)
    {
        _registry = registry;
        _selector = selector;
        _options = options.Value;
    }

    public IReadOnlyList<ScaffoldDepthEstimate> GetDepthOptions(string objective = "")
    {
        // An empty objective skips the selector, so the prototype then always uses
        // DefaultTemplateId; if the registry also yields null, no "poc" entry is added.
        var poc = ResolveTemplateForDepth(objective, "poc") ?? _registry.Get(_options.DefaultTemplateId);
        var full = ResolveTemplateForDepth(objective, "full");
        var list = new List<ScaffoldDepthEstimate>(2);
        if (poc is not null)
        {
            list.Add(new ScaffoldDepthEstimate(
                Depth: "poc",
                Label: "Quick prototype",
                Description: $"Frontend only with sample data — first preview in {FormatRange(poc.Manifest.EstimatedFirstPreviewMinutes)}",
                TemplateId: null,
                FirstPreviewMinutes: poc.Manifest.EstimatedFirstPreviewMinutes,
                CompleteMinutes: poc.Manifest.EstimatedCompleteMinutes));
        }

        var fullDescription = full is not null
            ? $"Backend and database — ready in {FormatRange(full.Manifest.EstimatedCompleteMinutes)}"
            : $"Backend and database — ready in {FormatRange(_options.FullFallbackEstimatedCompleteMinutes)}";
        // The "full" entry is always added, so the list holds one or two items, with "poc" first
        // when it exists.
        list.Add(new ScaffoldDepthEstimate(
            Depth: "full",
            Label: "Full app",
            Description: fullDescription,
            TemplateId: null,
            FirstPreviewMinutes: full is not null
                ? full.Manifest.EstimatedFirstPreviewMinutes
                : _options.FullFallbackEstimatedFirstPreviewMinutes,
            CompleteMinutes: full is not null
                ? full.Manifest.EstimatedCompleteMinutes
                : _options.FullFallbackEstimatedCompleteMinutes));
        return list;
    }

    private ScaffoldTemplate? ResolveTemplateForDepth(string objective, string depth)
    {
        // Without an objective there is nothing to select on; null sends callers to their
        // fallbacks.
        if (string.IsNullOrWhiteSpace(objective))
        {
            return null;
        }

        var request = new ScaffoldTemplateSelectionRequest(objective, AppDepth: depth);
        return _selector.Evaluate(request).Selected;
    }

    internal static string FormatRange(IReadOnlyList<int> range)
    {
        // A range of [5, 12] gives "~5–12 min"; any length other than two gives the placeholder
        // sentence.
        if (range.Count != 2)
        {
            return "an estimated time shown after selection";
        }
        return $"~{range[0]}–{range[1]} min";
    }
}
