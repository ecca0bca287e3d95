/*
 * Works out which test files are likely affected by a set of changed files and returns them with
 * short reasons. Discover normalizes the changed paths, takes one repository index snapshot, finds
 * test files by path pattern, and reads the indexed .csproj and .sln files from disk to learn
 * project references and solution membership. Five independent matchers then add reasons to one
 * shared dictionary keyed by test path, and that dictionary is the only state they share. The
 * final summary is built from its keys: sorted, capped, mapped to their owning test projects, and
 * labelled with at most three reasons each.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Repository;

namespace GarneTo.Api.Core.Agent;

public sealed class TestDiscoveryService : ITestDiscoveryService
{
    /// <summary>
    /// Matches a solution line such as Project("{...}") = "Core", "src\Core\Core.csproj", "{...}"
    /// and captures the path group as src\Core\Core.csproj. Only entries ending in .csproj match,
    /// so solution folders and other project kinds are skipped.
    /// </summary>
    private static readonly Regex SolutionProjectRegex = new(
        "Project\\(\"\\{[^}]+\\}\"\\)\\s*=\\s*\"[^\"]+\",\\s*\"(?<path>[^\"]+\\.csproj)\"",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly IRepositoryIndexService _repositoryIndexService;
    private readonly IDependencyAnalysisService _dependencyAnalysisService;
    private readonly TestExecutionOptions _options;
    private readonly ILogger<TestDiscoveryService> _logger;

    public TestDiscoveryService(
        IRepositoryIndexService repositoryIndexService,
        IDependencyAnalysisService dependencyAnalysisService,
        IOptions<TestExecutionOptions> options,
        ILogger<TestDiscoveryService> logger)
    {
        _repositoryIndexService = repositoryIndexService;
        _dependencyAnalysisService = dependencyAnalysisService;
        // Options are read once here; the matchers use MaxImpactedTests,
        // MaxTestsPerProjectFromStructure, MaxTargetedProjects and MaxGraphTraversalEdges, each
        // clamped to a minimum where used.
        _options = options.Value;
        _logger = logger;
    }

    public TestImpactSummary Discover(IReadOnlyList<string> changedFiles)
    {
        // Paths are normalized before de-duplication, so "src\A.cs" and "/src/a.cs" collapse into
        // one entry under the case-insensitive comparer.
        var normalizedChangedFiles = changedFiles
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Empty or all-blank input returns an empty summary without reading the index or the disk.
        if (normalizedChangedFiles.Length == 0)
        {
            return new TestImpactSummary();
        }

        var snapshot = _repositoryIndexService.GetSnapshot();
        // Test files are decided purely from their paths, never from project metadata. The array
        // keeps snapshot order for the matchers that take the first N matches, and the set serves
        // membership checks.
        var discoveredTestFiles = snapshot.Files
            .Select(file => NormalizePath(file.Path))
            .Where(IsTestFilePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var testFileSet = discoveredTestFiles.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var reasonsByTest = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        // Metadata must be loaded first because solution membership keeps only projects that
        // appear in it.
        var projectMetadata = LoadProjectMetadata(snapshot.RootPath, snapshot.Files);
        var solutionMembership = LoadSolutionMembership(snapshot.RootPath, snapshot.Files, projectMetadata);

        // Every matcher only adds reasons and every key it adds comes from the discovered test
        // files, so a test is reported exactly when at least one matcher gave it a reason.
        AddDirectChangedTestFiles(normalizedChangedFiles, testFileSet, reasonsByTest);
        AddNamingConventionMatches(normalizedChangedFiles, discoveredTestFiles, reasonsByTest);
        AddProjectStructureMatches(normalizedChangedFiles, discoveredTestFiles, projectMetadata, solutionMembership, reasonsByTest);
        AddDependencyMatches(normalizedChangedFiles, testFileSet, reasonsByTest);
        AddRepositoryGraphMatches(normalizedChangedFiles, snapshot, testFileSet, reasonsByTest);

        // The cap is applied after an alphabetical sort, so it drops the paths that sort last, not
        // the weakest matches; Math.Max keeps at least one, so a MaxImpactedTests of 0 still
        // yields one test.
        var impactedTests = reasonsByTest.Keys
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, _options.MaxImpactedTests))
            .ToArray();

        // Each impacted test maps to the project with the deepest containing directory; tests
        // outside any project, or inside a project not judged a test project, add nothing here.
        var impactedTestProjects = impactedTests
            .Select(testPath => ResolveNearestProject(testPath, projectMetadata))
            .Where(project => project is not null && project.IsTestProject)
            .Select(project => project!.Path)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var reasoning = impactedTests
            .Select(file => new TestImpactReason
            {
                File = file,
                Reason = string.Join(" | ", reasonsByTest[file].OrderBy(reason => reason, StringComparer.OrdinalIgnoreCase).Take(3))
            })
            .ToArray();

        _logger.LogInformation(
            "Test discovery completed. changedFiles={ChangedFileCount} impactedTests={ImpactedTestCount} impactedProjects={ImpactedProjectCount}",
            normalizedChangedFiles.Length,
            impactedTests.Length,
            impactedTestProjects.Length);

        return new TestImpactSummary
        {
            ImpactedTests = impactedTests,
            ImpactedTestProjects = impactedTestProjects,
            Reasoning = reasoning
        };
    }

    /// <summary>
    /// Only changed files that are themselves known test files get a reason; everything else is
    /// left to the other matchers.
    /// </summary>
    private static void AddDirectChangedTestFiles(
        IReadOnlyList<string> changedFiles,
        IReadOnlySet<string> testFileSet,
        IDictionary<string, HashSet<string>> reasonsByTest)
    {
        foreach (var changedFile in changedFiles)
        {
            if (!testFileSet.Contains(changedFile))
            {
                continue;
            }

            AddReason(reasonsByTest, changedFile, "test file was directly changed");
        }
    }

    /// <summary>
    /// Pairs each changed non-test file with test files whose normalized names contain its name or
    /// are contained in it. For example, src/Core/OrderService.cs gives "orderservice", which is
    /// contained in "orderservicetests" from OrderServiceTests.cs.
    /// </summary>
    private void AddNamingConventionMatches(
        IReadOnlyList<string> changedFiles,
        IReadOnlyList<string> testFiles,
        IDictionary<string, HashSet<string>> reasonsByTest)
    {
        foreach (var changedFile in changedFiles)
        {
            if (IsTestFilePath(changedFile))
            {
                continue;
            }

            var changedToken = Path.GetFileNameWithoutExtension(changedFile);
            var normalizedSourceToken = NormalizeToken(changedToken);
            // A name made only of punctuation normalizes to an empty token, and an empty string is
            // contained in every name, so it would match every test.
            if (string.IsNullOrWhiteSpace(normalizedSourceToken))
            {
                continue;
            }

            var matches = testFiles
                .Where(path =>
                {
                    var name = Path.GetFileNameWithoutExtension(path);
                    var normalizedTestName = NormalizeToken(name);
                    return normalizedTestName.Contains(normalizedSourceToken, StringComparison.OrdinalIgnoreCase)
                        || normalizedSourceToken.Contains(normalizedTestName, StringComparison.OrdinalIgnoreCase);
                })
                .Take(Math.Max(1, _options.MaxTestsPerProjectFromStructure / 2));

            foreach (var match in matches)
            {
                AddReason(reasonsByTest, match, $"naming convention matches changed file {changedToken}");
            }
        }
    }

    /// <summary>
    /// Maps changed files to their nearest projects, finds test projects whose project references
    /// include one of them, and credits every test file under each such test project's directory.
    /// </summary>
    private void AddProjectStructureMatches(
        IReadOnlyList<string> changedFiles,
        IReadOnlyList<string> testFiles,
        IReadOnlyList<ProjectMetadata> projects,
        IReadOnlyDictionary<string, IReadOnlySet<string>> solutionMembership,
        IDictionary<string, HashSet<string>> reasonsByTest)
    {
        var changedProjects = changedFiles
            .Select(path => ResolveNearestProject(path, projects))
            .Where(project => project is not null)
            .Select(project => project!)
            .DistinctBy(project => project.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (changedProjects.Length == 0)
        {
            return;
        }

        var changedProjectByPath = changedProjects.ToDictionary(project => project.Path, project => project, StringComparer.OrdinalIgnoreCase);
        var changedProjectPaths = changedProjectByPath.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // FirstOrDefault records only the first referenced changed project, so a test project that
        // references several changed projects gets one reason naming one of them. Reference and
        // project paths compare equal because both are root-relative and normalized the same way.
        var candidateProjects = projects
            .Where(project => project.IsTestProject)
            .Select(project => new
            {
                Project = project,
                MatchedReference = project.ProjectReferences.FirstOrDefault(reference => changedProjectPaths.Contains(reference))
            })
            .Where(entry => !string.IsNullOrWhiteSpace(entry.MatchedReference))
            .Where(entry => SharesSolution(entry.Project.Path, entry.MatchedReference!, solutionMembership))
            .Take(Math.Max(1, _options.MaxTargetedProjects * 2))
            .ToArray();

        foreach (var entry in candidateProjects)
        {
            var changedReferencePath = entry.MatchedReference!;
            var changedProjectName = Path.GetFileNameWithoutExtension(changedReferencePath);
            var testProjectName = Path.GetFileNameWithoutExtension(entry.Project.Path);

            var matchingTests = testFiles
                .Where(file => IsUnderDirectory(file, entry.Project.Directory))
                .Take(Math.Max(1, _options.MaxTestsPerProjectFromStructure));

            foreach (var test in matchingTests)
            {
                AddReason(reasonsByTest, test, $"test project {testProjectName} references changed project {changedProjectName}");
            }
        }
    }

    private void AddDependencyMatches(
        IReadOnlyList<string> changedFiles,
        IReadOnlySet<string> testFileSet,
        IDictionary<string, HashSet<string>> reasonsByTest)
    {
        // TargetPath is set only when exactly one file changed; with several, the analysis gets
        // just the list of discovered files.
        var impact = _dependencyAnalysisService.AnalyzeImpact(new AgentIntent
        {
            Objective = "Discover tests impacted by code edits",
            OriginalInput = "Discover tests impacted by code edits",
            DiscoveredFiles = changedFiles,
            TargetPath = changedFiles.Count == 1 ? changedFiles[0] : null
        });

        // Builds one reason string per file from the analysis, joining up to three distinct
        // non-blank reasons with " | ".
        var reasonByFile = impact.Reasoning
            .GroupBy(reason => NormalizePath(reason.File), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => string.Join(" | ", group
                    .Select(item => item.Reason)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(3)),
                StringComparer.OrdinalIgnoreCase);

        foreach (var dependentFile in impact.DependentFiles.Select(NormalizePath))
        {
            // Dependents that are not known test files are ignored, so the analysis can only add
            // tests and never widen the test set.
            if (!testFileSet.Contains(dependentFile))
            {
                continue;
            }

            var reason = reasonByFile.TryGetValue(dependentFile, out var value) && !string.IsNullOrWhiteSpace(value)
                ? value
                : "dependency analysis identified this test as impacted";

            AddReason(reasonsByTest, dependentFile, reason);
        }
    }

    /// <summary>
    /// Walks reverse reference edges outward from the changed files, breadth first, to find tests
    /// that reference them directly or through one intermediate file.
    /// </summary>
    private void AddRepositoryGraphMatches(
        IReadOnlyList<string> changedFiles,
        RepositoryIndexSnapshot snapshot,
        IReadOnlySet<string> testFileSet,
        IDictionary<string, HashSet<string>> reasonsByTest)
    {
        if (snapshot.Edges.Count == 0)
        {
            return;
        }

        // Groups edges by target so that each file can look up who references it; edges missing
        // either endpoint are dropped first.
        var reverseEdgesByTarget = snapshot.Edges
            .Where(edge => !string.IsNullOrWhiteSpace(edge.ToFile) && !string.IsNullOrWhiteSpace(edge.FromFile))
            .GroupBy(edge => NormalizePath(edge.ToFile!), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Where(edge => !string.IsNullOrWhiteSpace(edge.FromFile)).ToArray(), StringComparer.OrdinalIgnoreCase);

        var queue = new Queue<(string File, int Depth)>(changedFiles.Select(file => (file, 0)));
        // Changed files are marked visited from the start, so this matcher never credits a changed
        // test file itself; that is left to the direct matcher.
        var visited = new HashSet<string>(changedFiles, StringComparer.OrdinalIgnoreCase);
        // The budget counts dequeued files, not edges, and is at least 100 whatever the option
        // says.
        var relationshipTraversalBudget = Math.Max(100, _options.MaxGraphTraversalEdges);
        var traversed = 0;

        while (queue.Count > 0 && traversed < relationshipTraversalBudget)
        {
            var (currentFile, depth) = queue.Dequeue();
            traversed++;

            // Files at depth 2 are not expanded. If A changed, B references A (depth 1) and test T
            // references B (depth 2), then T is credited but nothing that references T is
            // explored.
            if (depth >= 2 || !reverseEdgesByTarget.TryGetValue(currentFile, out var incomingEdges))
            {
                continue;
            }

            foreach (var edge in incomingEdges)
            {
                var parent = NormalizePath(edge.FromFile);
                // Marking visited before the test check means a test reachable by several edges
                // gets only the reason from the first edge dequeued, naming that edge's target
                // symbol.
                if (!visited.Add(parent))
                {
                    continue;
                }

                if (testFileSet.Contains(parent))
                {
                    AddReason(reasonsByTest, parent, $"repository graph indicates test references changed symbol {edge.ToSymbol}");
                }

                queue.Enqueue((parent, depth + 1));
            }
        }
    }

    /// <summary>
    /// Reads every indexed .csproj that exists under the root and extracts its directory, test
    /// status and project references, all as root-relative forward-slash paths.
    /// </summary>
    private static IReadOnlyList<ProjectMetadata> LoadProjectMetadata(string? rootPath, IReadOnlyList<RepositoryIndexFileEntry> files)
    {
        if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
        {
            return Array.Empty<ProjectMetadata>();
        }

        var projectPaths = files
            .Select(file => NormalizePath(file.Path))
            .Where(path => path.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var projects = new List<ProjectMetadata>(projectPaths.Length);
        foreach (var projectPath in projectPaths)
        {
            var absolutePath = ResolveAbsolutePath(rootPath, projectPath);
            if (string.IsNullOrWhiteSpace(absolutePath) || !File.Exists(absolutePath))
            {
                continue;
            }

            try
            {
                var document = XDocument.Load(absolutePath);
                var root = document.Root;
                if (root is null)
                {
                    continue;
                }

                // Prefixing element names with the root's namespace lets the lookups work whether
                // or not the project file declares an XML namespace.
                var ns = root.Name.Namespace;
                var isTestProject = string.Equals(root.Descendants(ns + "IsTestProject").FirstOrDefault()?.Value?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
                var packageReferences = root
                    .Descendants(ns + "PackageReference")
                    .Select(node => node.Attribute("Include")?.Value ?? string.Empty)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .ToArray();

                // Without an explicit IsTestProject of true, a project counts as a test project if
                // a package name contains xunit, nunit or mstest, or if its path contains "test"
                // anywhere, including directory names.
                if (!isTestProject)
                {
                    isTestProject = packageReferences.Any(package => package.Contains("xunit", StringComparison.OrdinalIgnoreCase)
                        || package.Contains("nunit", StringComparison.OrdinalIgnoreCase)
                        || package.Contains("mstest", StringComparison.OrdinalIgnoreCase))
                        || projectPath.Contains("test", StringComparison.OrdinalIgnoreCase);
                }

                var projectDirectory = NormalizePath(Path.GetDirectoryName(projectPath) ?? string.Empty);
                // Include paths are relative to the project's directory. For example,
                // tests/Core.Tests/Core.Tests.csproj with Include ..\..\src\Core\Core.csproj
                // becomes tests/Core.Tests/../../src/Core/Core.csproj, which GetFullPath resolves
                // and GetRelativePath turns back into src/Core/Core.csproj.
                var projectReferences = root
                    .Descendants(ns + "ProjectReference")
                    .Select(node => node.Attribute("Include")?.Value)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Select(relative => NormalizePath(
                        Path.GetRelativePath(
                            rootPath,
                            Path.GetFullPath(Path.Combine(rootPath, $"{projectDirectory}/{relative!.Replace('\\', '/')}".Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar))))))
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                projects.Add(new ProjectMetadata(projectPath, projectDirectory, isTestProject, projectReferences));
            }
            catch
            {
                // Best-effort metadata extraction; malformed project files should not block discovery.
            }
        }

        // Sorting by path fixes the order that the structure matcher's candidate cap depends on.
        return projects
            .OrderBy(project => project.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Maps each known project path to the set of indexed solution files that list it; projects
    /// listed in no solution are absent from the result.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlySet<string>> LoadSolutionMembership(
        string? rootPath,
        IReadOnlyList<RepositoryIndexFileEntry> files,
        IReadOnlyList<ProjectMetadata> projects)
    {
        if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath) || projects.Count == 0)
        {
            return new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase);
        }

        var indexedProjectPaths = projects
            .Select(project => project.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var projectToSolutions = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var solutionPaths = files
            .Select(file => NormalizePath(file.Path))
            .Where(path => path.EndsWith(".sln", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (var solutionPath in solutionPaths)
        {
            var absoluteSolutionPath = ResolveAbsolutePath(rootPath, solutionPath);
            if (string.IsNullOrWhiteSpace(absoluteSolutionPath) || !File.Exists(absoluteSolutionPath))
            {
                continue;
            }

            foreach (var line in File.ReadLines(absoluteSolutionPath))
            {
                var match = SolutionProjectRegex.Match(line);
                if (!match.Success)
                {
                    continue;
                }

                var projectPath = NormalizePath(match.Groups["path"].Value);
                if (string.IsNullOrWhiteSpace(projectPath))
                {
                    continue;
                }

                // The captured path is joined to the repository root, resolved with GetFullPath
                // and made root-relative again, so that it can compare equal to the metadata
                // paths.
                var normalizedProjectPath = NormalizePath(Path.GetRelativePath(
                    rootPath,
                    Path.GetFullPath(Path.Combine(rootPath, projectPath.Replace('/', Path.DirectorySeparatorChar)))));
                if (!indexedProjectPaths.Contains(normalizedProjectPath))
                {
                    continue;
                }

                if (!projectToSolutions.TryGetValue(normalizedProjectPath, out var solutions))
                {
                    solutions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    projectToSolutions[normalizedProjectPath] = solutions;
                }

                solutions.Add(solutionPath);
            }
        }

        return projectToSolutions.ToDictionary(entry => entry.Key, entry => (IReadOnlySet<string>)entry.Value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the project whose directory contains the file most deeply. With projects in src and
    /// src/Core, src/Core/A.cs resolves to src/Core. A project whose directory is empty never
    /// matches, because IsUnderDirectory rejects an empty directory.
    /// </summary>
    private static ProjectMetadata? ResolveNearestProject(string filePath, IReadOnlyList<ProjectMetadata> projects)
    {
        var normalizedPath = NormalizePath(filePath);
        if (string.IsNullOrWhiteSpace(normalizedPath) || projects.Count == 0)
        {
            return null;
        }

        return projects
            .Where(project => IsUnderDirectory(normalizedPath, project.Directory))
            .OrderByDescending(project => project.Directory.Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// Unknown membership on either side counts as sharing, so the filter rejects a pair only when
    /// both projects are listed in solutions and no solution lists both.
    /// </summary>
    private static bool SharesSolution(string projectPath, string referencePath, IReadOnlyDictionary<string, IReadOnlySet<string>> solutionMembership)
    {
        if (!solutionMembership.TryGetValue(referencePath, out var referenceSolutions) || referenceSolutions.Count == 0)
        {
            return true;
        }

        if (!solutionMembership.TryGetValue(projectPath, out var projectSolutions) || projectSolutions.Count == 0)
        {
            return true;
        }

        return projectSolutions.Any(referenceSolutions.Contains);
    }

    /// <summary>
    /// A path is a test path if it has a /tests/ segment or a directory ending in .tests, or if its
    /// file name ends in Test.cs or Tests.cs. The two suffixes are both needed because "Tests.cs"
    /// does not end with "Test.cs".
    /// </summary>
    private static bool IsTestFilePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        return path.Contains("/tests/", StringComparison.OrdinalIgnoreCase)
            || path.Contains(".tests/", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith("Test.cs", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith("Tests.cs", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsUnderDirectory(string path, string directory)
    {
        var normalizedPath = NormalizePath(path);
        var normalizedDirectory = NormalizePath(directory);
        if (string.IsNullOrWhiteSpace(normalizedPath) || string.IsNullOrWhiteSpace(normalizedDirectory))
        {
            return false;
        }

        // The trailing slash keeps src/Core from claiming src/CoreX/a.cs; the equality branch lets
        // a path naming the directory itself count as inside it.
        return normalizedPath.StartsWith($"{normalizedDirectory}/", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalizedPath, normalizedDirectory, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims, converts backslashes to forward slashes and strips leading slashes, so " \src\A.cs"
    /// becomes "src/A.cs"; null or blank input gives an empty string.
    /// </summary>
    private static string NormalizePath(string? path)
        => string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Trim().Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// Keeps only ASCII letters, digits and underscores, then lowercases, so "Order-Service.v2"
    /// becomes "orderservicev2".
    /// </summary>
    private static string NormalizeToken(string? value)
        => Regex.Replace(value ?? string.Empty, "[^A-Za-z0-9_]+", string.Empty).ToLowerInvariant();

    private static string? ResolveAbsolutePath(string? rootPath, string? normalizedPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath) || string.IsNullOrWhiteSpace(normalizedPath))
        {
            return null;
        }

        // The leading separator is stripped because Path.Combine discards the root when its second
        // argument is rooted.
        var relativePath = normalizedPath.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        return Path.GetFullPath(Path.Combine(rootPath, relativePath));
    }

    /// <summary>
    /// Collects reasons per test, creating each set on first use. Collapsing whitespace together
    /// with the case-insensitive set makes reasons that differ only in spacing or case count once;
    /// a blank test path or reason is ignored.
    /// </summary>
    private static void AddReason(IDictionary<string, HashSet<string>> reasonsByTest, string testFile, string reason)
    {
        if (string.IsNullOrWhiteSpace(testFile) || string.IsNullOrWhiteSpace(reason))
        {
            return;
        }

        if (!reasonsByTest.TryGetValue(testFile, out var reasons))
        {
            reasons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            reasonsByTest[testFile] = reasons;
        }

        reasons.Add(Regex.Replace(reason.Trim(), "\\s+", " "));
    }

    /// <summary>
    /// Path and Directory are root-relative with forward slashes, and ProjectReferences use the
    /// same form, so all three compare directly with the normalized index paths.
    /// </summary>
    private sealed record ProjectMetadata(
        string Path,
        string Directory,
        bool IsTestProject,
        IReadOnlyList<string> ProjectReferences);
}
