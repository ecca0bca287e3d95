/*
 * Builds a graph of the .NET projects in a workspace by reading each project file's XML for NuGet
 * package references, project references and target frameworks. The first Build resolves and
 * checks the root, indexes it with WorkspaceIndexer and passes the index to the second Build. The
 * second Build keeps the project-file entries with a .NET extension, skips any that are missing on
 * disk, and turns each remaining one into a ProjectNode through ReadProject. Stored paths are
 * root-relative with '/' separators, and every list in the result is sorted case-insensitively so
 * repeated runs give the same order.
 */
using System.Xml.Linq;
using GarneTo.Api.Core.Agent.Workspace;

namespace GarneTo.Api.Core.Agent.Workspace.Dependencies;

public sealed class DotNetProjectGraphBuilder
{
    public ProjectGraph Build(string workspaceRoot, CancellationToken cancellationToken = default)
    {
        var root = Path.GetFullPath(workspaceRoot);
        // Fails early with the fully resolved path in the message, before any indexing work
        // starts.
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException("Workspace root was not found: " + root);
        }

        var index = new WorkspaceIndexer().Build(root, cancellationToken);
        return Build(root, index, cancellationToken);
    }

    public ProjectGraph Build(string workspaceRoot, WorkspaceIndex workspaceIndex, CancellationToken cancellationToken = default)
    {
        var root = Path.GetFullPath(workspaceRoot);
        var projects = new List<ProjectNode>();
        // Index entries are treated as root-relative with '/' separators, which the next lines
        // convert to the platform separator; only .csproj, .fsproj and .vbproj entries are read.
        foreach (var projectPath in workspaceIndex.ProjectFiles.Where(path => IsDotNetProject(path)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var absolutePath = Path.Combine(root, projectPath.Replace('/', Path.DirectorySeparatorChar));
            // Entries in the index that no longer exist on disk are skipped rather than failing
            // the whole build.
            if (!File.Exists(absolutePath))
            {
                continue;
            }

            projects.Add(ReadProject(root, projectPath, absolutePath));
        }

        // IndexedAtUtc is the time this graph was built, not the time the index was taken.
        return new ProjectGraph
        {
            WorkspaceRoot = root,
            IndexedAtUtc = DateTimeOffset.UtcNow,
            SolutionFiles = workspaceIndex.SolutionFiles,
            Projects = projects
                .OrderBy(project => project.ProjectPath, StringComparer.OrdinalIgnoreCase)
                .ToArray()
        };
    }

    private static ProjectNode ReadProject(string root, string relativeProjectPath, string absoluteProjectPath)
    {
        XDocument document;
        try
        {
            document = XDocument.Load(absoluteProjectPath, LoadOptions.PreserveWhitespace);
        }
        catch (Exception)
        {
            // Any load failure falls back to an empty Project element, so the project still
            // appears, with no frameworks, references or packages.
            document = new XDocument(new XElement("Project"));
        }

        // Matching on LocalName ignores XML namespaces, so project files that declare the MSBuild
        // namespace match as well.
        var packageReferences = document.Descendants()
            .Where(element => string.Equals(element.Name.LocalName, "PackageReference", StringComparison.OrdinalIgnoreCase))
            .Select(element =>
            {
                // Update entries count as well as Include entries; an element with neither gets an
                // empty name and is dropped below. DistinctBy keeps the first match in document
                // order, so Include="Serilog" Version="3.0" followed by Update="serilog"
                // Version="4.0" keeps 3.0.
                var name = element.Attribute("Include")?.Value ?? element.Attribute("Update")?.Value ?? string.Empty;
                var version = element.Attribute("Version")?.Value
                    ?? element.Elements().FirstOrDefault(child => string.Equals(child.Name.LocalName, "Version", StringComparison.OrdinalIgnoreCase))?.Value;

                return new PackageDependency(name, version, "nuget");
            })
            .Where(package => !string.IsNullOrWhiteSpace(package.Name))
            .DistinctBy(package => package.Name, StringComparer.OrdinalIgnoreCase)
            .OrderBy(package => package.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Each Include is resolved against the referencing project's folder, so src/App/App.csproj
        // with Include="..\Lib\Lib.csproj" becomes src/Lib/Lib.csproj.
        var projectReferences = document.Descendants()
            .Where(element => string.Equals(element.Name.LocalName, "ProjectReference", StringComparison.OrdinalIgnoreCase))
            .Select(element => element.Attribute("Include")?.Value)
            .Where(include => !string.IsNullOrWhiteSpace(include))
            .Select(include => NormalizeRelativeProjectReference(root, relativeProjectPath, include!))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Both elements are split on ';', so "net8.0; net9.0" gives two entries, and values
        // repeated across property groups are merged.
        var frameworks = document.Descendants()
            .Where(element => string.Equals(element.Name.LocalName, "TargetFramework", StringComparison.OrdinalIgnoreCase)
                || string.Equals(element.Name.LocalName, "TargetFrameworks", StringComparison.OrdinalIgnoreCase))
            .SelectMany(element => element.Value.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(framework => framework, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var isTestProject = IsLikelyTestProject(relativeProjectPath, packageReferences);
        return new ProjectNode
        {
            ProjectPath = NormalizePath(relativeProjectPath),
            Name = Path.GetFileNameWithoutExtension(relativeProjectPath),
            Kind = isTestProject ? ProjectKind.Test : ProjectKind.Unknown,
            ProjectDirectory = NormalizePath(Path.GetDirectoryName(relativeProjectPath) ?? string.Empty),
            IsTestProject = isTestProject,
            TargetFrameworks = frameworks,
            ProjectReferences = projectReferences,
            NuGetPackages = packageReferences
        };
    }

    /// <summary>
    /// True if the path has a test or tests folder, the file name contains "Test" anywhere, or a
    /// package is Microsoft.NET.Test.Sdk or starts with xunit, NUnit or MSTest. The folder checks
    /// need a slash on both sides, so a path starting with "tests/" is matched only by the other
    /// rules.
    /// </summary>
    private static bool IsLikelyTestProject(string projectPath, IReadOnlyList<PackageDependency> packages)
    {
        var normalized = projectPath.Replace('\\', '/');
        return normalized.Contains("/test/", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("/tests/", StringComparison.OrdinalIgnoreCase)
            || Path.GetFileNameWithoutExtension(projectPath).Contains("Test", StringComparison.OrdinalIgnoreCase)
            || packages.Any(package => package.Name.Equals("Microsoft.NET.Test.Sdk", StringComparison.OrdinalIgnoreCase)
                || package.Name.StartsWith("xunit", StringComparison.OrdinalIgnoreCase)
                || package.Name.StartsWith("NUnit", StringComparison.OrdinalIgnoreCase)
                || package.Name.StartsWith("MSTest", StringComparison.OrdinalIgnoreCase));
    }

    private static string NormalizeRelativeProjectReference(string root, string projectPath, string include)
    {
        var projectDirectory = Path.GetDirectoryName(Path.Combine(root, projectPath.Replace('/', Path.DirectorySeparatorChar))) ?? root;
        var normalizedInclude = include.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        // GetFullPath collapses ".." segments; a reference pointing outside the root comes back as
        // a path starting with "../".
        var candidate = Path.GetFullPath(Path.Combine(projectDirectory, normalizedInclude));
        return NormalizePath(Path.GetRelativePath(root, candidate));
    }

    private static bool IsDotNetProject(string relativePath)
    {
        return string.Equals(Path.GetExtension(relativePath), ".csproj", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetExtension(relativePath), ".fsproj", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetExtension(relativePath), ".vbproj", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizePath(string path)
    {
        // Stripping leading slashes keeps results root-relative; the root directory itself becomes
        // an empty string.
        return path.Replace('\\', '/').TrimStart('/');
    }
}
