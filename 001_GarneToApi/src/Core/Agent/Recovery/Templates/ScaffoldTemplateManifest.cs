namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>Which halves of an app a template ships.</summary>
public sealed record ScaffoldTemplateScope(bool Frontend = true, bool Backend = false, bool Database = false);

/// <summary>A module to lay over a template, by catalog id.</summary>
public sealed record ScaffoldModuleRef(string Id);

/// <summary>
/// A template's own description of itself (its <c>template.json</c>): what it is, the words that
/// select it, and what it needs to run.
/// </summary>
public sealed class ScaffoldTemplateManifest
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public string? SimpleDescription { get; set; }

    /// <summary>"poc" or "full".</summary>
    public string Depth { get; set; } = "poc";

    public bool Enabled { get; set; } = true;

    public int Priority { get; set; }

    /// <summary>Port adapter of the frontend dev server; blank counts as "vite".</summary>
    public string? PortAdapter { get; set; }

    public ScaffoldTemplateScope Scope { get; set; } = new();

    public IReadOnlyList<string> RequiredTools { get; set; } = [];

    public IReadOnlyList<string> MatchStacks { get; set; } = [];

    public IReadOnlyList<string> MatchKeywords { get; set; } = [];

    public IReadOnlyList<string> ExcludeKeywords { get; set; } = [];

    public IReadOnlyList<string> AppTypes { get; set; } = [];

    /// <summary>Minutes to the first preview, as [min, max].</summary>
    public int[] EstimatedFirstPreviewMinutes { get; set; } = [];

    /// <summary>Minutes to a complete app, as [min, max].</summary>
    public int[] EstimatedCompleteMinutes { get; set; } = [];
}
