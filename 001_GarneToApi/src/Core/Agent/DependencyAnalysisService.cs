/*
 * Builds a dependency graph across the workspace's source files and uses it to find which files an
 * agent's request touches and to order plan steps. Files come from the repository index snapshot,
 * and each registered language handler supplies the edges and file roles for the files it accepts.
 * The graph is cached, keyed by the snapshot's update time, file count and full root path, and
 * both public methods read it through GetOrBuildGraph. AnalyzeImpact first resolves the primary
 * files from the intent and then walks edges outward to find the files that depend on them.
 * OrderForExecution sorts plan steps topologically and breaks ties by each file's role priority.
 */
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Repository;

namespace GarneTo.Api.Core.Agent;

public sealed class DependencyAnalysisService : IDependencyAnalysisService
{
    /// <summary>
    /// Matches file-like tokens in free text: an optional drive letter, then letters, digits,
    /// underscores, dots, slashes or hyphens, ending in a dot and an extension. For "fix
    /// src/Api/Foo.cs now" it captures "src/Api/Foo.cs". Tokens such as "1.2" also match, but
    /// ExtractPromptFileCandidates drops any token that does not resolve to a workspace file.
    /// </summary>
    private static readonly Regex PromptFileReferenceRegex =
        new(
            @"\b(?<path>(?:[A-Za-z]:)?[A-Za-z0-9_./\\-]+\.[A-Za-z0-9]+)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private readonly IRepositoryIndexService _repositoryIndexService;
    private readonly ILanguageHandlerRegistry _languageHandlerRegistry;
    private readonly ILogger<DependencyAnalysisService> _logger;
    /// <summary>
    /// Guards rebuilding of the four cache fields below. The fast path in GetOrBuildGraph reads
    /// them without taking this lock.
    /// </summary>
    private readonly object _cacheLock = new();

    /// <summary>
    /// The graph for the snapshot described by the next three fields. It starts empty, and its
    /// MinValue timestamp forces a build on first use.
    /// </summary>
    private DependencyGraph _cachedGraph = DependencyGraph.Empty;
    private DateTimeOffset _cachedSnapshotUpdatedAtUtc = DateTimeOffset.MinValue;
    private string _cachedRootPath = string.Empty;
    private int _cachedFileCount;

    public DependencyAnalysisService(
        IRepositoryIndexService repositoryIndexService,
        ILanguageHandlerRegistry languageHandlerRegistry,
        ILogger<DependencyAnalysisService> logger)
    {
        _repositoryIndexService = repositoryIndexService;
        _languageHandlerRegistry = languageHandlerRegistry;
        _logger = logger;
    }

    /// <summary>
    /// Takes the primary files from the intent and runs a breadth-first walk from definition files
    /// to their dependents, repeating through each dependent's own dependents. The result lists
    /// primary files and dependent files, each sorted case-insensitively, plus a reason string per
    /// dependent file.
    /// </summary>
    public DependencyImpactSet AnalyzeImpact(AgentIntent intent)
    {
        var snapshot = _repositoryIndexService.GetSnapshot();
        // Snapshot paths are normalized the same way as candidates so that lookups during
        // resolution compare like with like, ignoring case.
        var validWorkspacePaths = snapshot.Files
            .Select(file => NormalizePath(file.Path))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var primaryPaths = ResolvePrimaryFiles(intent, validWorkspacePaths, snapshot.RootPath);
        if (primaryPaths.Length == 0)
        {
            return new DependencyImpactSet();
        }

        var graph = GetOrBuildGraph();
        // With files resolved but no edges, for example when no handler is registered or nothing
        // could be read, only the primary files are reported.
        if (graph.DependentsByDefinition.Count == 0)
        {
            return new DependencyImpactSet
            {
                PrimaryFiles = primaryPaths,
            };
        }

        var primarySet = primaryPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Seeding with the primaries means each file is enqueued at most once, so the walk ends
        // even when the graph has cycles.
        var discovered = new HashSet<string>(primarySet, StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<string>(primaryPaths);
        var reasonsByFile = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (!graph.DependentsByDefinition.TryGetValue(current, out var dependents))
            {
                continue;
            }

            foreach (var edge in dependents)
            {
                // A primary file is never listed as a dependent, even when it depends on another
                // primary file.
                if (primarySet.Contains(edge.DependentFile))
                {
                    continue;
                }

                if (!reasonsByFile.TryGetValue(edge.DependentFile, out var reasons))
                {
                    reasons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    reasonsByFile[edge.DependentFile] = reasons;
                }

                // Reasons are collected even when the file was already discovered. If A reaches C
                // with reason "uses X" and B reaches C with "implements I", then C keeps both
                // reasons.
                reasons.Add(edge.Reason);

                if (discovered.Add(edge.DependentFile))
                {
                    queue.Enqueue(edge.DependentFile);
                }
            }
        }

        var dependentFiles = reasonsByFile.Keys
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Keeps at most three reasons per file, the first three in case-insensitive alphabetical
        // order, joined with " | ".
        var reasoning = dependentFiles
            .Select(path => new DependencyImpactReason
            {
                File = path,
                Reason = string.Join(
                    " | ",
                    reasonsByFile[path]
                        .OrderBy(reason => reason, StringComparer.OrdinalIgnoreCase)
                        .Take(3)),
            })
            .ToArray();

        return new DependencyImpactSet
        {
            PrimaryFiles = primaryPaths,
            DependentFiles = dependentFiles,
            Reasoning = reasoning,
        };
    }

    /// <summary>
    /// Orders steps so that a step editing a definition file comes before steps editing its
    /// dependents. Among steps that are ready, lower priority comes first, and then the original
    /// position. When a cycle leaves no step ready, the lowest-priority remaining step is taken
    /// anyway. For steps on a test, a contract and an implementation file with no edges between
    /// them, the output order is contract, implementation, test.
    /// </summary>
    public IReadOnlyList<PlanStep> OrderForExecution(IReadOnlyList<PlanStep> steps)
    {
        if (steps.Count <= 1)
        {
            return steps;
        }

        var graph = GetOrBuildGraph();
        var nodes = steps
            .Select((step, index) =>
            {
                // A path missing from FileRoles leaves role at the enum's default value, so its
                // priority comes from the role checks on that value and from IsTestPath.
                graph.FileRoles.TryGetValue(NormalizePath(step.TargetPath), out var role);
                return new ExecutionNode(
                    Index: index,
                    Step: step,
                    Path: NormalizePath(step.TargetPath),
                    Priority: ResolveExecutionPriority(role, NormalizePath(step.TargetPath)));
            })
            .ToArray();

        // Several steps may target the same file, so each path maps to all of its step indices.
        // Steps with blank paths get no edges and are placed by priority alone.
        var byPath = nodes
            .Where(node => !string.IsNullOrWhiteSpace(node.Path))
            .GroupBy(node => node.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Select(node => node.Index).ToArray(), StringComparer.OrdinalIgnoreCase);

        // Keys are step indices, which equal positions in nodes because they come from Select's
        // index.
        var edges = nodes.ToDictionary(node => node.Index, _ => new HashSet<int>());
        var indegree = nodes.ToDictionary(node => node.Index, _ => 0);

        foreach (var definitionPath in byPath.Keys)
        {
            if (!graph.DependentsByDefinition.TryGetValue(definitionPath, out var dependents))
            {
                continue;
            }

            if (!byPath.TryGetValue(definitionPath, out var definitionNodes))
            {
                continue;
            }

            foreach (var dependentEdge in dependents)
            {
                if (!byPath.TryGetValue(dependentEdge.DependentFile, out var dependentNodes))
                {
                    continue;
                }

                foreach (var definitionNodeIndex in definitionNodes)
                {
                    foreach (var dependentNodeIndex in dependentNodes)
                    {
                        // Skips the case where the definition and the dependent are the same step.
                        // A self-edge would keep that step's indegree above zero.
                        if (definitionNodeIndex == dependentNodeIndex)
                        {
                            continue;
                        }

                        // The graph can hold several edges between the same two files with
                        // different reasons. Counting a step pair only once keeps indegree equal
                        // to the number of distinct predecessors.
                        if (!edges[definitionNodeIndex].Add(dependentNodeIndex))
                        {
                            continue;
                        }

                        indegree[dependentNodeIndex]++;
                    }
                }
            }
        }

        var remaining = new HashSet<int>(nodes.Select(node => node.Index));
        var ordered = new List<PlanStep>(steps.Count);

        while (remaining.Count > 0)
        {
            // FirstOrDefault on ints yields 0 when no ready index exists. Index 0 may already be
            // removed or still have predecessors, and the check below catches both cases.
            var nextIndex = remaining
                .OrderBy(index => nodes[index].Priority)
                .ThenBy(index => nodes[index].Index)
                .FirstOrDefault(index => indegree[index] == 0);

            // Handles cycles. If step 0 is already placed and steps 1 and 2 depend on each other,
            // the query returns 0, which is not in remaining, so the lower of 1 and 2 by priority
            // and then index is taken.
            if (!remaining.Contains(nextIndex) || indegree[nextIndex] != 0)
            {
                nextIndex = remaining
                    .OrderBy(index => nodes[index].Priority)
                    .ThenBy(index => nodes[index].Index)
                    .First();
            }

            ordered.Add(nodes[nextIndex].Step);
            remaining.Remove(nextIndex);

            // Releases the successors of the placed step so that they can become ready in a later
            // round.
            foreach (var to in edges[nextIndex])
            {
                indegree[to]--;
                if (indegree[to] < 0)
                {
                    indegree[to] = 0;
                }
            }
        }

        return ordered;
    }

    /// <summary>
    /// Returns the cached graph when the snapshot's update time, file count and full root path all
    /// match the cache. Otherwise it rebuilds the graph. A snapshot with no files returns Empty and
    /// leaves the cache untouched.
    /// </summary>
    private DependencyGraph GetOrBuildGraph()
    {
        var snapshot = _repositoryIndexService.GetSnapshot();
        if (snapshot.Files.Count == 0)
        {
            return DependencyGraph.Empty;
        }

        // Uses the full path so that different spellings of the same root compare equal to the
        // cached value.
        var normalizedRootPath = string.IsNullOrWhiteSpace(snapshot.RootPath)
            ? string.Empty
            : Path.GetFullPath(snapshot.RootPath);
        if (_cachedSnapshotUpdatedAtUtc == snapshot.UpdatedAtUtc &&
            _cachedFileCount == snapshot.Files.Count &&
            string.Equals(_cachedRootPath, normalizedRootPath, StringComparison.OrdinalIgnoreCase))
        {
            return _cachedGraph;
        }

        lock (_cacheLock)
        {
            // Checks again inside the lock so that callers racing past the first check do not each
            // rebuild the graph.
            if (_cachedSnapshotUpdatedAtUtc == snapshot.UpdatedAtUtc &&
                _cachedFileCount == snapshot.Files.Count &&
                string.Equals(_cachedRootPath, normalizedRootPath, StringComparison.OrdinalIgnoreCase))
            {
                return _cachedGraph;
            }

            // BuildGraph reads every handled file from disk, and it runs while the lock is held.
            _cachedGraph = BuildGraph(snapshot);
            _cachedSnapshotUpdatedAtUtc = snapshot.UpdatedAtUtc;
            _cachedRootPath = normalizedRootPath;
            _cachedFileCount = snapshot.Files.Count;
            return _cachedGraph;
        }
    }

    /// <summary>
    /// Loads the content of every snapshot file that some handler accepts and that exists on disk
    /// under the root. Each handler then receives only its own files. File roles from all handlers
    /// are merged, and edges are deduplicated and then grouped by definition file.
    /// </summary>
    private DependencyGraph BuildGraph(RepositoryIndexSnapshot snapshot)
    {
        if (string.IsNullOrWhiteSpace(snapshot.RootPath) || !Directory.Exists(snapshot.RootPath))
        {
            return DependencyGraph.Empty;
        }

        var handlers = _languageHandlerRegistry.GetAll();
        if (handlers.Count == 0)
        {
            return DependencyGraph.Empty;
        }

        var loadedFiles = new Dictionary<string, LoadedSourceFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in snapshot.Files)
        {
            var normalizedPath = NormalizePath(file.Path);
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                continue;
            }

            // Files that no handler accepts are never read from disk.
            if (!handlers.Any(handler => handler.CanHandle(normalizedPath, file.FileType)))
            {
                continue;
            }

            var absolutePath = ResolveAbsolutePath(snapshot.RootPath, normalizedPath);
            if (string.IsNullOrWhiteSpace(absolutePath) || !File.Exists(absolutePath))
            {
                continue;
            }

            try
            {
                loadedFiles[normalizedPath] = new LoadedSourceFile(
                    Path: normalizedPath,
                    FileType: file.FileType,
                    Content: File.ReadAllText(absolutePath));
            }
            catch (Exception ex)
            {
                // A file that cannot be read is skipped after a debug log, and the graph is built
                // from the rest.
                _logger.LogDebug(ex, "Dependency analysis failed to read {Path}.", normalizedPath);
            }
        }

        if (loadedFiles.Count == 0)
        {
            return DependencyGraph.Empty;
        }

        var edgesByKey = new Dictionary<string, DependencyEdge>(StringComparer.Ordinal);
        var fileRolesByPath = new Dictionary<string, DependencyFileRole>(StringComparer.OrdinalIgnoreCase);

        foreach (var handler in handlers)
        {
            // A file can be passed to more than one handler when several of them accept it.
            var handlerSources = loadedFiles.Values
                .Where(file => handler.CanHandle(file.Path, file.FileType))
                .ToDictionary(file => file.Path, file => file.Content, StringComparer.OrdinalIgnoreCase);
            if (handlerSources.Count == 0)
            {
                continue;
            }

            var handlerAnalysis = handler.AnalyzeDependencies(
                new DependencyLanguageAnalysisContext(
                    RootPath: snapshot.RootPath,
                    FilesByPath: handlerSources));

            foreach (var role in handlerAnalysis.FileRoles)
            {
                if (fileRolesByPath.TryGetValue(role.Key, out var existingRole))
                {
                    // Roles from different handlers are combined bitwise. A file marked Contract
                    // by one handler and Test by another holds both flags, and
                    // ResolveExecutionPriority then gives it the test priority.
                    fileRolesByPath[role.Key] = existingRole | role.Value;
                }
                else
                {
                    fileRolesByPath[role.Key] = role.Value;
                }
            }

            foreach (var edge in handlerAnalysis.Edges)
            {
                // Two edges count as duplicates when definition, dependent, kind and
                // whitespace-collapsed reason match. This key compares ordinally, so paths
                // differing only in case stay separate, and a later handler's edge replaces an
                // earlier one with the same key.
                var key = $"{edge.DefinitionFile}|{edge.DependentFile}|{edge.ReasonKind}|{NormalizeReason(edge.Reason)}";
                edgesByKey[key] = edge;
            }
        }

        // Grouping here ignores case. Sorting each group by dependent file and then reason makes
        // the walk in AnalyzeImpact and its reason output deterministic.
        var dependentsByDefinition = edgesByKey.Values
            .GroupBy(edge => edge.DefinitionFile, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<DependencyEdge>)group
                    .OrderBy(edge => edge.DependentFile, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(edge => edge.Reason, StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                StringComparer.OrdinalIgnoreCase);

        return new DependencyGraph(dependentsByDefinition, fileRolesByPath);
    }

    /// <summary>
    /// Gathers candidates in this order: the intent's target, the paths of relevant sections, the
    /// IDE action's target, and files named in the prompt. Each candidate is resolved to a
    /// workspace path, and the result is deduplicated and sorted.
    /// </summary>
    private static string[] ResolvePrimaryFiles(
        AgentIntent intent,
        IReadOnlySet<string> workspaceFiles,
        string rootPath)
    {
        var ordered = new List<string>();

        if (!string.IsNullOrWhiteSpace(intent.TargetPath))
        {
            ordered.Add(intent.TargetPath);
        }

        ordered.AddRange(intent.RelevantSections
            .Select(section => section.Path)
            .OfType<string>()
            .Where(path => !string.IsNullOrWhiteSpace(path)));

        if (!string.IsNullOrWhiteSpace(intent.IdeAction?.TargetPath))
        {
            ordered.Add(intent.IdeAction.TargetPath!);
        }

        ordered.AddRange(ExtractPromptFileCandidates(intent, workspaceFiles));

        if (ordered.Count == 0)
        {
            // Used only when no candidate was found at all. A lone discovered file is taken, and
            // with zero or several discovered files nothing is chosen here.
            if (intent.DiscoveredFiles.Count == 1)
            {
                ordered.Add(intent.DiscoveredFiles[0]);
            }
            else if (!string.IsNullOrWhiteSpace(intent.TargetPath))
            {
                ordered.Add(intent.TargetPath);
            }
        }

        var resolved = ordered
            .Select(path => ResolveToWorkspaceFile(path, workspaceFiles, rootPath))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (resolved.Count == 0 && !string.IsNullOrWhiteSpace(intent.TargetPath))
        {
            var fallback = ResolveToWorkspaceFile(intent.TargetPath, workspaceFiles, rootPath);
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                resolved.Add(fallback);
            }
        }

        return resolved
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Scans the original input, or the objective when the input is blank, for file-like tokens. A
    /// token is kept if it is a workspace path, or if its file name identifies exactly one
    /// workspace file.
    /// </summary>
    private static IReadOnlyList<string> ExtractPromptFileCandidates(
        AgentIntent intent,
        IReadOnlySet<string> workspaceFiles)
    {
        var prompt = string.IsNullOrWhiteSpace(intent.OriginalInput)
            ? intent.Objective
            : intent.OriginalInput;

        if (string.IsNullOrWhiteSpace(prompt))
        {
            return [];
        }

        var matches = PromptFileReferenceRegex.Matches(prompt);
        if (matches.Count == 0)
        {
            return [];
        }

        var resolved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var knownWorkspacePaths = workspaceFiles
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .ToArray();

        foreach (Match match in matches)
        {
            var normalized = NormalizePath(match.Groups["path"].Value);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                continue;
            }

            if (workspaceFiles.Contains(normalized))
            {
                resolved.Add(normalized);
                continue;
            }

            var fileName = Path.GetFileName(normalized);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                continue;
            }

            // Takes two matches to detect ambiguity. For "Foo.cs" with both src/Foo.cs and
            // tests/Foo.cs in the workspace, the token is dropped.
            var filenameMatches = knownWorkspacePaths
                .Where(path =>
                    path.EndsWith("/" + fileName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(path, fileName, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(2)
                .ToArray();

            if (filenameMatches.Length == 1)
            {
                resolved.Add(filenameMatches[0]);
            }
        }

        return resolved.ToArray();
    }

    /// <summary>
    /// Maps a candidate to a normalized workspace-relative path, or returns null. Relative inputs
    /// must match the set after normalization. A rooted input is made absolute and, if it lies
    /// under the root, turned into a relative path.
    /// </summary>
    private static string? ResolveToWorkspaceFile(
        string candidatePath,
        IReadOnlySet<string> workspaceFiles,
        string rootPath)
    {
        var normalized = NormalizePath(candidatePath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        if (workspaceFiles.Contains(normalized))
        {
            return normalized;
        }

        // A rooted path such as "/repo/src/A.cs" first normalizes to "repo/src/A.cs". It reaches
        // this branch only when that string is not itself a workspace file.
        if (!Path.IsPathRooted(candidatePath.Trim()) || string.IsNullOrWhiteSpace(rootPath))
        {
            return null;
        }

        try
        {
            var canonicalCandidate = Path.GetFullPath(candidatePath.Trim());
            if (Directory.Exists(canonicalCandidate))
            {
                return null;
            }

            var canonicalRoot = Path.GetFullPath(rootPath);
            // A sibling folder that shares the root as a prefix yields a relative path starting
            // with "..". That path is not in the set, so it also returns null.
            if (!canonicalCandidate.StartsWith(canonicalRoot, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var relative = Path.GetRelativePath(canonicalRoot, canonicalCandidate);
            var normalizedRelative = NormalizePath(relative);
            return workspaceFiles.Contains(normalizedRelative) ? normalizedRelative : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Lower numbers run earlier: contracts 0, implementations 1, everything else 2, and tests 3.
    /// The test check comes first, so a test flag or test-like path outranks any other role.
    /// </summary>
    private static int ResolveExecutionPriority(DependencyFileRole role, string path)
    {
        if ((role & DependencyFileRole.Test) == DependencyFileRole.Test || IsTestPath(path))
        {
            return 3;
        }

        if ((role & DependencyFileRole.Contract) == DependencyFileRole.Contract)
        {
            return 0;
        }

        if ((role & DependencyFileRole.Implementation) == DependencyFileRole.Implementation)
        {
            return 1;
        }

        return 2;
    }

    private static bool IsTestPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Normalized paths have no leading slash, so a top-level tests folder is matched only
        // through the ".tests/" or "Tests.cs" checks.
        return path.Contains("/tests/", StringComparison.OrdinalIgnoreCase) ||
               path.Contains(".tests/", StringComparison.OrdinalIgnoreCase) ||
               path.EndsWith("Tests.cs", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims the path, converts backslashes to forward slashes and removes leading slashes. For
    /// example, " \src\A.cs " becomes "src/A.cs". Case and ".." segments are kept, and blank input
    /// gives an empty string.
    /// </summary>
    private static string NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        return path
            .Trim()
            .Replace("\\", "/", StringComparison.Ordinal)
            .TrimStart('/');
    }

    /// <summary>
    /// Collapses runs of whitespace to one space, so "uses  Foo\n" and "uses Foo" produce the same
    /// edge key.
    /// </summary>
    private static string NormalizeReason(string? value)
    {
        return Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Converts a normalized relative path to platform separators and combines it with the root.
    /// GetFullPath then resolves it to an absolute path.
    /// </summary>
    private static string? ResolveAbsolutePath(string rootPath, string normalizedPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath) || string.IsNullOrWhiteSpace(normalizedPath))
        {
            return null;
        }

        var relative = normalizedPath.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        return Path.GetFullPath(Path.Combine(rootPath, relative));
    }

    /// <summary>
    /// Maps each definition file to its outgoing edges, sorted by dependent, along with the merged
    /// role flags per file. Both maps compare keys case-insensitively.
    /// </summary>
    private sealed class DependencyGraph
    {
        public DependencyGraph(
            IReadOnlyDictionary<string, IReadOnlyList<DependencyEdge>> dependentsByDefinition,
            IReadOnlyDictionary<string, DependencyFileRole> fileRoles)
        {
            DependentsByDefinition = dependentsByDefinition;
            FileRoles = fileRoles;
        }

        public IReadOnlyDictionary<string, IReadOnlyList<DependencyEdge>> DependentsByDefinition { get; }
        public IReadOnlyDictionary<string, DependencyFileRole> FileRoles { get; }
        public static DependencyGraph Empty { get; } = new(
            new Dictionary<string, IReadOnlyList<DependencyEdge>>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, DependencyFileRole>(StringComparer.OrdinalIgnoreCase));
    }

    private sealed record LoadedSourceFile(string Path, string FileType, string Content);

    /// <summary>
    /// Index is both the step's original position and its position in the nodes array, and the
    /// ordering code relies on that.
    /// </summary>
    private sealed record ExecutionNode(int Index, PlanStep Step, string Path, int Priority);
}
