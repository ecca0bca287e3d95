using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Repository;

/// <summary>
/// Indexes the files of the workspace the asking run works in (else RepositoryIndex:RootPath, else the
/// current directory): each file's type,
/// declared symbols and imports, and the import edges between indexed files. Unchanged files are read
/// back from the cache by their mtime. Refreshed at start and then every minute.
/// </summary>
public sealed partial class RepositoryIndexService : BackgroundService, IRepositoryIndexService
{
    /// <summary>
    /// Matched by folder name alone at any depth and in any case, so "src/Bin" is skipped as well
    /// as "bin".
    /// </summary>
    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".garneto", ".vs", ".idea", "node_modules", "bin", "obj", "dist", "build", ".next", "coverage", "packages"
    };

    private static readonly HashSet<string> IndexedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs", ".ts", ".tsx", ".js", ".jsx", ".mjs", ".py", ".go", ".java", ".kt", ".rs", ".php", ".rb",
        ".json", ".md", ".css", ".scss", ".html", ".cshtml", ".razor", ".sql", ".yaml", ".yml", ".xml", ".csproj"
    };

    private readonly RepositoryIndexOptions _options;
    private readonly IRepositoryIndexCache _cache;
    private readonly ILogger<RepositoryIndexService> _logger;
    private readonly GarneTo.Api.Core.Agent.IWorkspaceExecutionContextAccessor? _workspaces;
    private RepositoryIndexSnapshot _snapshot = new();
    private string? _workspaceRoot;

    public RepositoryIndexService(
        IOptions<RepositoryIndexOptions> options,
        IRepositoryIndexCache cache,
        ILogger<RepositoryIndexService> logger,
        GarneTo.Api.Core.Agent.IWorkspaceExecutionContextAccessor? workspaces = null)
    {
        _workspaces = workspaces;
        _options = options.Value;
        _cache = cache;
        _logger = logger;
    }

    /// <summary>One file's share of the index, as cached.</summary>
    public sealed record RepositoryIndexedFileGraphArtifact(
        RepositoryIndexFileEntry File,
        IReadOnlyList<RepositoryGraphSymbolEntry> Symbols);

    public RepositoryIndexSnapshot GetSnapshot()
    {
        // A run in another workspace than the one indexed has its workspace indexed first.
        var workspace = _workspaces?.CurrentWorkspaceRoot;
        // Both sides are full paths compared without case, since RefreshAsync stores RootPath as a
        // full path.
        if (!string.IsNullOrWhiteSpace(workspace) &&
            !string.Equals(Path.GetFullPath(workspace), Volatile.Read(ref _snapshot).RootPath, StringComparison.OrdinalIgnoreCase))
        {
            // The root stays set, so later background refreshes index this workspace too. The
            // refresh runs synchronously on the calling thread.
            _workspaceRoot = Path.GetFullPath(workspace);
            RefreshAsync().GetAwaiter().GetResult();
        }

        return Volatile.Read(ref _snapshot);
    }

    public Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timeout is never under one second, even when the option is zero or negative.
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, _options.SnapshotRefreshTimeoutSeconds)));
        var root = _workspaceRoot ?? Path.GetFullPath(string.IsNullOrWhiteSpace(_options.RootPath) ? Directory.GetCurrentDirectory() : _options.RootPath);
        var artifacts = new List<RepositoryIndexedFileGraphArtifact>();
        foreach (var path in EnumerateFiles(root))
        {
            // A cancellation here throws before the snapshot is replaced, so readers keep the
            // previous one.
            timeout.Token.ThrowIfCancellationRequested();
            var info = new FileInfo(path);
            // Oversized files are left out entirely: not indexed, not cached, and pruned from the
            // cache below.
            if (info.Length > _options.MaxIndexedFileBytes) continue;
            var relative = Path.GetRelativePath(root, path).Replace('\\', '/');
            // Cache entries are keyed by root, relative path and write-time ticks, so any new
            // write time forces a reindex.
            var mtime = info.LastWriteTimeUtc.Ticks;
            var artifact = _cache.TryGet(root, relative, mtime);
            if (artifact is null)
            {
                artifact = Index(relative, File.ReadAllText(path));
                _cache.Put(root, relative, mtime, artifact);
            }

            artifacts.Add(artifact);
        }

        // This is reached only after a full walk. It drops cached entries for files no longer
        // found, grown too large or now under a skipped folder.
        _cache.Prune(root, artifacts.Select(item => item.File.Path).ToArray());
        var paths = artifacts.Select(item => item.File.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var files = new List<RepositoryIndexFileEntry>();
        var edges = new List<RepositoryGraphEdgeEntry>();
        foreach (var item in artifacts)
        {
            // Only imports that resolve to an indexed file become edges. Duplicates collapse
            // before the per-file cap is applied.
            var dependsOn = item.File.Imports
                .Select(import => Resolve(item.File.Path, import, paths))
                .OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(_options.MaxGraphEdgesPerFile)
                .ToArray();
            files.Add(new RepositoryIndexFileEntry
            {
                Path = item.File.Path,
                FileType = item.File.FileType,
                Symbols = item.File.Symbols,
                Imports = item.File.Imports,
                DependsOn = dependsOn
            });
            // ToSymbol is the target's file name without its extension, e.g. "src/lib/date.ts"
            // gives "date".
            edges.AddRange(dependsOn.Select(target => new RepositoryGraphEdgeEntry
            {
                FromFile = item.File.Path,
                ToFile = target,
                ToSymbol = Path.GetFileNameWithoutExtension(target),
                EdgeType = "imports"
            }));
        }

        // The whole snapshot is published in one write, so readers see either the old one or the
        // new one, never a mix.
        Volatile.Write(ref _snapshot, new RepositoryIndexSnapshot
        {
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            RootPath = root,
            Files = files,
            Symbols = artifacts.SelectMany(item => item.Symbols).ToArray(),
            Edges = edges
        });
        _logger.LogInformation("Repository index refreshed: {Files} files under {Root}.", files.Count, root);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The first refresh runs at once, then one each minute. A failure is logged and retried on the
    /// next tick. Failures during shutdown are not caught.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        do
        {
            try
            {
                await RefreshAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception error) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(error, "Repository index refresh failed.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Depth-first walk with an explicit stack. File order follows the file system and is not
    /// sorted.
    /// </summary>
    private static IEnumerable<string> EnumerateFiles(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var folder = pending.Pop();
            foreach (var child in Directory.EnumerateDirectories(folder))
                if (!SkippedFolders.Contains(Path.GetFileName(child))) pending.Push(child);
            foreach (var file in Directory.EnumerateFiles(folder))
                if (IndexedExtensions.Contains(Path.GetExtension(file))) yield return file;
        }
    }

    /// <summary>
    /// Each line yields at most one symbol, its first declaration match. Scanning stops once
    /// MaxSymbolsPerFile is reached.
    /// </summary>
    private RepositoryIndexedFileGraphArtifact Index(string relativePath, string content)
    {
        var symbols = new List<RepositoryGraphSymbolEntry>();
        // Splitting on LF alone leaves a trailing CR on CRLF lines; the Trim below keeps it out of
        // Signature.
        var lines = content.Split('\n');
        for (var index = 0; index < lines.Length && symbols.Count < _options.MaxSymbolsPerFile; index++)
        {
            var match = DeclarationPattern().Match(lines[index]);
            if (!match.Success) continue;
            var name = match.Groups["name"].Value;
            // Lines are 1-based. Only the declaring line is known, so StartLine and EndLine are
            // equal.
            symbols.Add(new RepositoryGraphSymbolEntry
            {
                SymbolId = relativePath + "#" + name,
                FilePath = relativePath,
                Name = name,
                SymbolType = match.Groups["kind"].Value,
                Signature = lines[index].Trim(),
                StartLine = index + 1,
                EndLine = index + 1
            });
        }

        // Matched over the whole text with Multiline, so ^ anchors at each line start.
        var imports = ImportPattern().Matches(content)
            .Select(match => match.Groups["target"].Value)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // FileType is the lower-cased extension without its dot, e.g. "App.TSX" gives "tsx".
        return new RepositoryIndexedFileGraphArtifact(
            new RepositoryIndexFileEntry
            {
                Path = relativePath,
                FileType = Path.GetExtension(relativePath).TrimStart('.').ToLowerInvariant(),
                Symbols = symbols.Select(symbol => symbol.Name).ToArray(),
                Imports = imports
            },
            symbols);
    }

    /// <summary>Only relative imports ("./x", "../y") name a file of this repository.</summary>
    private static string? Resolve(string fromPath, string import, HashSet<string> paths)
    {
        // C# namespaces and package names never start with '.', so they stay unresolved.
        if (!import.StartsWith('.')) return null;
        var folder = Path.GetDirectoryName(fromPath) ?? string.Empty;
        // GetRelativePath normalizes ".." segments: "src/app/main.ts" importing "../lib/util"
        // gives "src/lib/util". An import climbing above the root starts with "../" and matches
        // nothing.
        var target = Path.GetRelativePath(".", Path.Combine(folder, import)).Replace('\\', '/');
        // Suffixes are tried in this order and the first indexed path wins, so an exact path beats
        // "util.ts", which beats "util/index.ts".
        return new[] { "", ".ts", ".tsx", ".js", ".jsx", ".mjs", ".py", "/index.ts", "/index.tsx", "/index.js" }
            .Select(suffix => target + suffix)
            .FirstOrDefault(paths.Contains);
    }

    /// <summary>
    /// Matches a keyword anywhere on a line, including inside comments and strings.
    /// </summary>
    [GeneratedRegex(@"\b(?<kind>class|interface|record|struct|enum|function|def|func|type)\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)")]
    private static partial Regex DeclarationPattern();

    /// <summary>
    /// Alternatives: ES import/from, require(...), C# using (static allowed), and Python "from x
    /// import".
    /// </summary>
    [GeneratedRegex(@"(?:^\s*import\s+(?:[^'""\n]*?from\s+)?['""](?<target>[^'""]+)['""]|require\(\s*['""](?<target>[^'""]+)['""]\s*\)|^\s*using\s+(?:static\s+)?(?<target>[A-Za-z_][A-Za-z0-9_.]*)\s*;|^\s*from\s+(?<target>[.\w]+)\s+import)", RegexOptions.Multiline)]
    private static partial Regex ImportPattern();
}
