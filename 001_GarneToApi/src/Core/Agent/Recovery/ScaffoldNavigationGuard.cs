using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Checks that the screens a scaffold generated can be reached by clicking. The generated pages
/// are listed in a registry module that exports <c>domainPages</c> (an array of
/// <c>{ route, label, Component }</c>); the pages are unreachable when no file builds links from
/// that array and some of its routes are linked from nowhere.
/// </summary>
public static class ScaffoldNavigationGuard
{
    private static readonly string[] ScriptExtensions = [".tsx", ".jsx", ".ts", ".js"];

    private static readonly Regex RegistryDeclaration = new(
        @"\b(?:const|let|var|function)\s+domainPages\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex RegistryRoute = new(
        @"\broute\s*:\s*['""`]/?([^'""`]*)['""`]",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly string[] LinkMarkers = ["NavLink", "<Link", "href=", "navigate("];

    private static readonly string[] ShellNames = ["layout", "sidebar", "nav", "header", "menu", "shell", "app."];

    public sealed record NavigationReport(
        bool PagesAreUnreachable,
        string? RegistryPath,
        IReadOnlyList<string> UnlinkedRoutes)
    {
        public string Describe()
            => RegistryPath is null || UnlinkedRoutes.Count == 0
                ? "Every generated screen is linked from the app's navigation."
                : $"{UnlinkedRoutes.Count} generated screen{(UnlinkedRoutes.Count == 1 ? " is" : "s are")} registered in {RegistryPath} " +
                  $"but nothing links to {(UnlinkedRoutes.Count == 1 ? "it" : "them")}: " +
                  string.Join(", ", UnlinkedRoutes.Take(8).Select(route => "/" + route)) + ".";
    }

    public static NavigationReport Inspect(IReadOnlyList<ScaffoldFileSnapshot> files)
    {
        var scripts = files.Where(file => IsScript(file.RelativePath) && !string.IsNullOrEmpty(file.Content)).ToArray();
        var registry = scripts.FirstOrDefault(file => RegistryDeclaration.IsMatch(file.Content));
        if (registry is null)
        {
            return new NavigationReport(false, null, Array.Empty<string>());
        }

        var routes = RegistryRoute.Matches(registry.Content)
            .Select(match => match.Groups[1].Value.Trim('/'))
            .Where(route => route.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var others = scripts.Where(file => !ReferenceEquals(file, registry)).ToArray();
        // A file that reads the registry and renders links is building the navigation from it.
        var navigationBuiltFromRegistry = others.Any(file =>
            file.Content.Contains("domainPages", StringComparison.Ordinal)
            && LinkMarkers.Any(marker => file.Content.Contains(marker, StringComparison.Ordinal)));
        if (navigationBuiltFromRegistry || routes.Length == 0)
        {
            return new NavigationReport(false, registry.RelativePath, Array.Empty<string>());
        }

        var unlinked = routes
            .Where(route => !others.Any(file => LinksTo(file.Content, route)))
            .ToArray();
        return new NavigationReport(unlinked.Length > 0, registry.RelativePath, unlinked);
    }

    /// <summary>
    /// The files a navigation fix may write: the registry first, then the files that draw the
    /// app's shell or links, at most <paramref name="max"/>.
    /// </summary>
    public static IReadOnlyList<string> NavigationSubjects(
        IReadOnlyList<ScaffoldFileSnapshot> files,
        NavigationReport report,
        int max)
    {
        var subjects = new List<string>();
        if (report.RegistryPath is not null)
        {
            subjects.Add(report.RegistryPath);
        }

        foreach (var file in files.Where(file => IsScript(file.RelativePath) && !string.IsNullOrEmpty(file.Content)))
        {
            if (subjects.Count >= max)
            {
                break;
            }

            if (subjects.Contains(file.RelativePath, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            var name = file.RelativePath.Replace('\\', '/')[(file.RelativePath.Replace('\\', '/').LastIndexOf('/') + 1)..].ToLowerInvariant();
            if (file.Content.Contains("<nav", StringComparison.OrdinalIgnoreCase)
                || LinkMarkers.Any(marker => file.Content.Contains(marker, StringComparison.Ordinal))
                || ShellNames.Any(shell => name.Contains(shell, StringComparison.Ordinal)))
            {
                subjects.Add(file.RelativePath);
            }
        }

        return subjects;
    }

    private static bool LinksTo(string content, string route)
    {
        foreach (var quote in new[] { "\"", "'", "`" })
        {
            if (content.Contains(quote + "/" + route + quote, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsScript(string path)
        => ScriptExtensions.Any(extension => path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
           && !path.EndsWith(".d.ts", StringComparison.OrdinalIgnoreCase);
}
