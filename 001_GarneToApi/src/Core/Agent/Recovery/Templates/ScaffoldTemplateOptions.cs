namespace GarneTo.Api.Core.Agent.Recovery.Templates;

/// <summary>Settings of the "ScaffoldTemplates" section.</summary>
public sealed class ScaffoldTemplateOptions
{
    /// <summary>Where the template cache lives; blank means beside the app's content root.</summary>
    public string? CacheRoot { get; set; }

    /// <summary>Shared npm cache for scaffold installs; blank means the worker's local data folder.</summary>
    public string? NpmCacheRoot { get; set; }

    public string DefaultTemplateId { get; set; } = "generic-app";

    /// <summary>A top score below this selects nothing.</summary>
    public int MinimumSelectionScore { get; set; } = 40;

    /// <summary>Top two scores this close are too close to call.</summary>
    public int AmbiguityScoreDelta { get; set; } = 10;

    public int[] FullFallbackEstimatedFirstPreviewMinutes { get; set; } = [8, 15];

    public int[] FullFallbackEstimatedCompleteMinutes { get; set; } = [20, 40];
}

/// <summary>Where downloaded template and module packages are unpacked.</summary>
public static class ScaffoldTemplateCachePaths
{
    public static string Resolve(ScaffoldTemplateOptions options, string contentRootPath)
        => Path.Combine(Root(options, contentRootPath), "templates");

    public static string ResolveModules(ScaffoldTemplateOptions options, string contentRootPath)
        => Path.Combine(Root(options, contentRootPath), "modules");

    private static string Root(ScaffoldTemplateOptions options, string contentRootPath)
        => string.IsNullOrWhiteSpace(options.CacheRoot)
            ? Path.Combine(contentRootPath, "scaffold-cache")
            : Path.GetFullPath(options.CacheRoot, contentRootPath);
}
