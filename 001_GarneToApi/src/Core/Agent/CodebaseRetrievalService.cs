/*
 * Answers a retrieval request by ranking code regions from the repository index snapshot against
 * the request's objective, then returning redacted snippets read from the workspace. Retrieve
 * resolves a workspace root and keeps only candidate files that exist and pass path policy. It
 * merges three sources: a keyword index built for this call, a substring match over indexed
 * symbols, and optional embedding search. Merged chunks are deduplicated by path and line range,
 * filtered by minimum relevance, capped, filled with file text, redacted and reported to
 * telemetry. All file access goes through ResolveAbsolutePath, which refuses paths outside the
 * root.
 */
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Workspace.Search;
using GarneTo.Api.Core.Agent.Workspace.Symbols;
using GarneTo.Api.Core.Repository;

namespace GarneTo.Api.Core.Agent;

public sealed class CodebaseRetrievalService : ICodebaseRetrievalService
{
    /// <summary>
    /// Extensions are compared case-insensitively. Files with other extensions never reach the
    /// keyword index, though SelectCandidateFiles may still fall back to scope paths that carry
    /// them.
    /// </summary>
    private static readonly HashSet<string> IndexedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs", ".cshtml", ".razor", ".ts", ".tsx", ".js", ".jsx", ".json",
        ".md", ".txt", ".yml", ".yaml", ".xml", ".html", ".css", ".scss",
        ".csproj", ".sln", ".props", ".targets", ".config", ".editorconfig"
    };

    private readonly IRepositoryIndexService _repositoryIndexService;
    private readonly IEmbeddingCodeSearchProvider _embeddingSearchProvider;
    private readonly IAgentPolicyControlService _policyControlService;
    private readonly IAgentTelemetry _telemetry;
    private readonly ILogger<CodebaseRetrievalService> _logger;

    public CodebaseRetrievalService(
        IRepositoryIndexService repositoryIndexService,
        IAgentPolicyControlService policyControlService,
        IAgentTelemetry telemetry,
        ILogger<CodebaseRetrievalService> logger,
        IEmbeddingCodeSearchProvider? embeddingSearchProvider = null)
    {
        _repositoryIndexService = repositoryIndexService;
        _policyControlService = policyControlService;
        _telemetry = telemetry;
        _logger = logger;
        // A missing provider is replaced by a null object, so Retrieve can test IsConfigured
        // without null checks.
        _embeddingSearchProvider = embeddingSearchProvider ?? NullEmbeddingCodeSearchProvider.Instance;
    }

    public CodebaseRetrievalResult Retrieve(CodebaseRetrievalRequest request)
    {
        // A blank objective returns before the snapshot is read, and nothing is logged or tracked.
        if (string.IsNullOrWhiteSpace(request.Objective))
        {
            return new CodebaseRetrievalResult { Query = string.Empty };
        }

        var snapshot = _repositoryIndexService.GetSnapshot();
        var workspaceRoot = ResolveWorkspaceRoot(request, snapshot.RootPath);
        // A missing or nonexistent root yields a result carrying only the query, with no
        // telemetry.
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
        {
            return new CodebaseRetrievalResult { Query = request.Objective };
        }

        // IsPathAllowed drops paths that do not exist on disk, fall outside the root, or are
        // refused by policy.
        var candidateFiles = SelectCandidateFiles(snapshot, request)
            .Where(path => IsPathAllowed(workspaceRoot, path))
            .ToArray();

        // The graph covers every symbol in the snapshot, not only the candidate files.
        var graph = BuildSymbolGraph(snapshot);

        // Build ephemeral keyword index from the candidate files and symbol graph
        var keywordIndex = new KeywordCodeSearchIndex();
        keywordIndex.Build(
            workspaceRoot,
            candidateFiles,
            graph,
            CancellationToken.None);

        // At least 20 hits are requested so the merge has more to rank before the final cap; for
        // example, MaxResults 5 still asks for 20.
        var keywordChunks = keywordIndex.Search(request.Objective, Math.Max(request.MaxResults, 20))
            .Select(result => ToChunk(result, request, "lexical", "Matched objective terms in path, symbol, or code."))
            .ToArray();

        // Symbol chunks carry no snippet; HydrateSnippet reads their text from disk after ranking.
        var symbolChunks = SearchSymbols(snapshot, request)
            .Where(chunk => IsPathAllowed(workspaceRoot, chunk.Path))
            .ToArray();

        // Semantic chunks are checked against workspace files and path policy when merged below.
        var semanticChunks = request.AllowSemanticSearch && _embeddingSearchProvider.IsConfigured
            ? _embeddingSearchProvider.Search(request)
            : Array.Empty<CodebaseRetrievedChunk>();

        // Mode is "hybrid" whenever the provider returned any chunk, even if policy later removes
        // all of them.
        var mode = semanticChunks.Count > 0 ? "hybrid" : "lexical";
        // The key groups by normalized path plus start and end line, so a keyword hit and a symbol
        // hit over the same range collapse to the higher score. The cap is clamped to 1..30 (0
        // gives 1, 50 gives 30). Hydration and redaction run after the cap, so chunks left without
        // a snippet are dropped and fewer than the cap may be returned.
        var selectedChunks = keywordChunks
            .Concat(symbolChunks)
            .Concat(semanticChunks.Where(chunk => IsPathAllowed(workspaceRoot, chunk.Path)))
            .Where(chunk => !string.IsNullOrWhiteSpace(chunk.Path))
            .GroupBy(chunk => $"{NormalizePath(chunk.Path)}:{chunk.StartLine}:{chunk.EndLine}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(chunk => chunk.Score).First())
            .Where(chunk => chunk.Score >= request.MinRelevanceScore)
            .OrderByDescending(chunk => chunk.Score)
            .ThenBy(chunk => chunk.Path, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Clamp(request.MaxResults, 1, 30))
            .Select(chunk => HydrateSnippet(workspaceRoot, chunk, request.MaxSnippetChars))
            .Select(RedactChunk)
            .Where(chunk => !string.IsNullOrWhiteSpace(chunk.Snippet))
            .ToArray();

        // Roughly four characters per token, with at least one per chunk.
        var estimatedTokenBudgetUsed = selectedChunks.Sum(chunk => EstimateTokens(chunk.Snippet));
        _telemetry.Track(new AgentTelemetryEvent
        {
            EventName = "codebase_retrieval",
            SessionId = request.SessionId,
            TaskType = request.TaskType,
            ResponseMode = mode,
            RetrievalQuery = request.Objective,
            RetrievedFiles = selectedChunks.Select(chunk => chunk.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            RetrievalScores = selectedChunks.Select(chunk => chunk.Score).ToArray(),
            SelectedContext = selectedChunks.Select(chunk => $"{chunk.Path}:{chunk.StartLine}-{chunk.EndLine}").ToArray(),
            RetrievalTokenBudgetUsed = estimatedTokenBudgetUsed
        });
        // Only the objective's length is logged, not its text.
        _logger.LogInformation("Codebase retrieval completed. mode={Mode} queryLength={QueryLength} resultCount={ResultCount} tokenBudget={TokenBudget}", mode, request.Objective.Length, selectedChunks.Length, estimatedTokenBudgetUsed);

        return new CodebaseRetrievalResult
        {
            Query = request.Objective,
            Mode = mode,
            Chunks = selectedChunks,
            EstimatedTokenBudgetUsed = estimatedTokenBudgetUsed
        };
    }

    private static IReadOnlyList<string> SelectCandidateFiles(RepositoryIndexSnapshot snapshot, CodebaseRetrievalRequest request)
    {
        // An empty scope means no restriction in the filter below.
        var scope = request.ScopeFiles
            .Select(NormalizePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Scope is ignored for Generate and Review. For other task types, a non-empty scope keeps
        // only the listed files.
        var files = snapshot.Files
            .Select(file => NormalizePath(file.Path))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Where(path => scope.Count == 0 || scope.Contains(path) || request.TaskType is TaskType.Generate or TaskType.Review)
            .Where(IsIndexableFile)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // When nothing qualifies, the normalized scope paths are returned without the extension
        // filter.
        return files.Length > 0 ? files : [.. scope];
    }

    private static bool IsIndexableFile(string path)
    {
        var extension = Path.GetExtension(path);
        return IndexedExtensions.Contains(extension);
    }

    /// <summary>
    /// Any exception, including the outside-root rejection, counts as not allowed.
    /// </summary>
    private bool IsPathAllowed(string workspaceRoot, string relativePath)
    {
        try
        {
            var absolutePath = ResolveAbsolutePath(workspaceRoot, relativePath);
            if (!File.Exists(absolutePath))
            {
                return false;
            }

            return _policyControlService.EvaluatePath(absolutePath).Allowed;
        }
        catch
        {
            return false;
        }
    }

    private static string ResolveWorkspaceRoot(CodebaseRetrievalRequest request, string? snapshotRoot)
    {
        // A root on the request wins over the snapshot root; either is made absolute.
        var root = !string.IsNullOrWhiteSpace(request.WorkspaceRoot) ? request.WorkspaceRoot : snapshotRoot;
        return string.IsNullOrWhiteSpace(root) ? string.Empty : Path.GetFullPath(root);
    }

    private static SymbolGraph BuildSymbolGraph(RepositoryIndexSnapshot snapshot)
    {
        return new SymbolGraph
        {
            Symbols = snapshot.Symbols
                .Select(symbol => new SymbolReference(
                    Name: symbol.Name,
                    Kind: ParseSymbolKind(symbol.SymbolType),
                    FilePath: symbol.FilePath,
                    StartLine: symbol.StartLine,
                    EndLine: symbol.EndLine,
                    ContainingType: symbol.ContainerName,
                    Signature: symbol.Signature))
                .ToArray()
        };
    }

    /// <summary>
    /// Symbol types that do not parse as a known kind default to Method.
    /// </summary>
    private static CodeSymbolKind ParseSymbolKind(string symbolType)
    {
        return Enum.TryParse(symbolType, ignoreCase: true, out CodeSymbolKind kind)
            ? kind
            : CodeSymbolKind.Method;
    }

    /// <summary>
    /// This is a lazy iterator: symbols are scanned only when Retrieve enumerates it.
    /// </summary>
    private static IEnumerable<CodebaseRetrievedChunk> SearchSymbols(RepositoryIndexSnapshot snapshot, CodebaseRetrievalRequest request)
    {
        var terms = Tokenize(request.Objective);
        if (terms.Count == 0)
        {
            yield break;
        }

        foreach (var symbol in snapshot.Symbols)
        {
            // The file path is part of the haystack, so a term matching a folder name matches
            // every symbol in that file.
            var haystack = $"{symbol.Name} {symbol.Signature} {symbol.ContainerName} {symbol.FilePath}";
            var matches = terms.Count(term => haystack.Contains(term, StringComparison.OrdinalIgnoreCase));
            if (matches == 0)
            {
                continue;
            }

            // Score is 0.35 plus the fraction of terms matched, capped at 1. With 4 terms, 2
            // matches give 0.85, and 3 matches give 1.1, which is capped to 1.
            yield return new CodebaseRetrievedChunk
            {
                Path = NormalizePath(symbol.FilePath),
                StartLine = Math.Max(1, symbol.StartLine),
                EndLine = Math.Max(symbol.StartLine, symbol.EndLine),
                Score = Math.Min(1d, 0.35 + (matches / (double)Math.Max(1, terms.Count))),
                Reason = $"Matched symbol '{symbol.Name}'.",
                Source = "symbol"
            };
        }
    }

    /// <summary>
    /// Score is rounded to four decimals, and at most 8 matched terms are listed in the reason.
    /// </summary>
    private static CodebaseRetrievedChunk ToChunk(CodeSearchResult result, CodebaseRetrievalRequest request, string source, string reason)
    {
        return new CodebaseRetrievedChunk
        {
            Path = NormalizePath(result.FilePath),
            StartLine = Math.Max(1, result.StartLine),
            EndLine = Math.Max(result.StartLine, result.EndLine),
            Score = Math.Round(result.Score, 4),
            Reason = result.MatchedTerms.Count > 0
                ? $"{reason} Matched: {string.Join(", ", result.MatchedTerms.Take(8))}."
                : reason,
            Snippet = Truncate(result.Snippet ?? string.Empty, request.MaxSnippetChars),
            Source = source
        };
    }

    private static CodebaseRetrievedChunk HydrateSnippet(string workspaceRoot, CodebaseRetrievedChunk chunk, int maxSnippetChars)
    {
        // A chunk that already has text is only truncated; the file is not read.
        if (!string.IsNullOrWhiteSpace(chunk.Snippet))
        {
            return chunk with { Snippet = Truncate(chunk.Snippet, maxSnippetChars) };
        }

        string[] lines;
        try
        {
            var absolutePath = ResolveAbsolutePath(workspaceRoot, chunk.Path);
            // Line endings are normalized to \n before splitting, so CRLF and CR files number
            // their lines the same way.
            lines = File.ReadAllText(absolutePath).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file leaves the chunk without a snippet, and Retrieve then drops it.
            return chunk;
        }
        // Split always yields at least one line, so start stays within 1..line count.
        var start = Math.Clamp(chunk.StartLine <= 0 ? 1 : chunk.StartLine, 1, Math.Max(1, lines.Length));
        // A non-positive EndLine means a 40-line window. For StartLine 0 and EndLine 0 in a
        // 100-line file, the range becomes 1..40. End is clamped between start and the line count.
        var end = Math.Clamp(chunk.EndLine <= 0 ? Math.Min(lines.Length, start + 39) : chunk.EndLine, start, lines.Length);
        var snippet = string.Join(Environment.NewLine, lines.Skip(start - 1).Take(end - start + 1));
        return chunk with
        {
            StartLine = start,
            EndLine = end,
            Snippet = Truncate(snippet, maxSnippetChars)
        };
    }

    /// <summary>
    /// Rooted paths are accepted only if they still lie under the root.
    /// </summary>
    private static string ResolveAbsolutePath(string workspaceRoot, string relativePath)
    {
        var root = Path.GetFullPath(workspaceRoot);
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        var candidate = Path.IsPathRooted(normalized)
            ? Path.GetFullPath(normalized)
            : Path.GetFullPath(Path.Combine(root, normalized));

        if (!IsUnderRoot(root, candidate))
        {
            // Both IsPathAllowed and HydrateSnippet catch this exception, so an escaping path
            // silently disappears instead of failing the request.
            throw new UnauthorizedAccessException("Retrieval path is outside workspace root.");
        }

        return candidate;
    }

    private static bool IsUnderRoot(string root, string path)
    {
        // The trailing separator stops a sibling such as /repo2/x from matching root /repo. The
        // second clause accepts the root itself.
        var rootWithSeparator = EnsureTrailingSeparator(Path.GetFullPath(root));
        var fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)
            || string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), rootWithSeparator.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    private static string EnsureTrailingSeparator(string value)
    {
        return value.EndsWith(Path.DirectorySeparatorChar) || value.EndsWith(Path.AltDirectorySeparatorChar)
            ? value
            : value + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Backslashes become forward slashes and leading slashes are stripped, so "/src/a.cs" and
    /// "src\a.cs" group as the same key.
    /// </summary>
    private static string NormalizePath(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().Replace('\\', '/').TrimStart('/');
    }

    private static string Truncate(string value, int maxChars)
    {
        // The limit is clamped to 500..12000 whatever the request says; for example,
        // MaxSnippetChars 100 still allows 500. The marker is appended beyond the limit.
        var max = Math.Clamp(maxChars, 500, 12000);
        return value.Length <= max ? value : value[..max] + "\n[truncated]";
    }

    private static int EstimateTokens(string? value)
    {
        return Math.Max(1, (int)Math.Ceiling((value?.Length ?? 0) / 4d));
    }

    private CodebaseRetrievedChunk RedactChunk(CodebaseRetrievedChunk chunk)
    {
        // Blank snippets skip redaction; Retrieve discards them afterwards.
        return string.IsNullOrWhiteSpace(chunk.Snippet)
            ? chunk
            : chunk with { Snippet = _policyControlService.Redact(chunk.Snippet) };
    }

    private static IReadOnlyList<string> Tokenize(string value)
    {
        // Tokens are runs of ASCII letters, digits or underscores, at least two long and distinct
        // ignoring case. "Fix a UserService bug" yields Fix, UserService and bug.
        return System.Text.RegularExpressions.Regex.Matches(value ?? string.Empty, @"[A-Za-z0-9_]+")
            .Select(match => match.Value)
            .Where(token => token.Length >= 2)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
