/*
 * Ranks indexed repository files against a free-text prompt and chooses files for planning.
 * Discover splits the prompt into lowercase words, drops stop words and adds simple singular
 * forms. It groups the index snapshot's symbols and edges by normalized source path, then scores
 * each file by how well every word matches its path, its symbol names and its outgoing edges.
 * ResolvePlanningFiles returns caller-scoped files if there are any; otherwise it walks the best
 * discovered files and appends their edge targets. The service keeps no state of its own and asks
 * the index service for a snapshot on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Repository;

public sealed class RepositoryGraphService : IRepositoryGraphService
{
    /// <summary>
    /// These are applied only to prompt words, never to path or symbol words. They cover filler
    /// words, generic task verbs and nouns, and file-extension names.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "to", "for", "of", "in", "on", "at", "by", "with", "and", "or", "all",
        "add", "update", "change", "modify", "fix", "create", "build", "implement", "enable", "find",
        "file", "files", "code", "project", "repo", "repository", "system", "task", "request",
        "md", "cs", "ts", "js", "jsx", "tsx", "json", "xml", "yaml", "yml", "txt", "css", "scss",
        "html", "cshtml", "razor", "sql", "config", "props", "targets"
    };

    private readonly IRepositoryIndexService _repositoryIndexService;

    public RepositoryGraphService(IRepositoryIndexService repositoryIndexService)
    {
        _repositoryIndexService = repositoryIndexService;
    }

    public RepositoryIndexSnapshot GetSnapshot()
        => _repositoryIndexService.GetSnapshot();

    public IReadOnlyList<FileDiscoveryMatch> Discover(string? prompt, int maxResults)
    {
        // Values outside 1..50 are forced in, so 0 becomes 1 and 200 becomes 50.
        var normalizedResultCount = Math.Clamp(maxResults, 1, 50);
        if (string.IsNullOrWhiteSpace(prompt))
            return Array.Empty<FileDiscoveryMatch>();

        // The list is empty when every word is shorter than two characters or is a stop word, as
        // in "fix the file".
        var tokens = Tokenize(prompt);
        if (tokens.Count == 0)
            return Array.Empty<FileDiscoveryMatch>();

        var snapshot = _repositoryIndexService.GetSnapshot();
        if (snapshot.Files.Count == 0)
            return Array.Empty<FileDiscoveryMatch>();

        // Keys are normalized the same way ScoreFile normalizes file paths, so "\src\A.cs" and
        // "src/A.cs" meet; symbols without a path are skipped.
        var symbolsByFile = snapshot.Symbols
            .Where(symbol => !string.IsNullOrWhiteSpace(symbol.FilePath))
            .GroupBy(symbol => NormalizePath(symbol.FilePath), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<RepositoryGraphSymbolEntry>)group.ToArray(), StringComparer.OrdinalIgnoreCase);

        var edgesByFile = snapshot.Edges
            .Where(edge => !string.IsNullOrWhiteSpace(edge.FromFile))
            .GroupBy(edge => NormalizePath(edge.FromFile), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<RepositoryGraphEdgeEntry>)group.ToArray(), StringComparer.OrdinalIgnoreCase);

        // Files scoring zero are dropped, and ties are ordered by path so equal scores keep a
        // stable order.
        var scoredFiles = snapshot.Files
            .Select(file => ScoreFile(file, symbolsByFile, edgesByFile, tokens))
            .Where(file => file.Score > 0)
            .OrderByDescending(file => file.Score)
            .ThenBy(file => file.Path, StringComparer.OrdinalIgnoreCase)
            .Take(normalizedResultCount)
            .ToArray();

        return scoredFiles
            .Select(file => new FileDiscoveryMatch
            {
                Path = file.Path,
                FileType = file.FileType,
                Score = Math.Min(1.0, file.Score),
                MatchedSymbols = file.MatchedSymbols,
                MatchedPaths = file.MatchedPaths
            })
            .ToArray();
    }

    public IReadOnlyList<string> ResolvePlanningFiles(string? objective, IReadOnlyList<string> scopedFiles, int maxResults)
    {
        // Scoped files win outright: they are normalized, blanks are removed and duplicates folded
        // case-insensitively, and maxResults is not applied to them.
        var normalizedScopedFiles = scopedFiles
            .Select(NormalizePath)
            .Where(file => !string.IsNullOrWhiteSpace(file))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (normalizedScopedFiles.Length > 0)
            return normalizedScopedFiles;

        // This clamps to 1..40, and Discover clamps again to 1..50.
        var discovered = Discover(objective, Math.Clamp(maxResults, 1, 40));
        if (discovered.Count == 0)
            return Array.Empty<string>();

        var snapshot = _repositoryIndexService.GetSnapshot();
        // Edges with a blank source land under the empty key, which is never looked up because
        // blank paths are skipped below.
        var outgoingEdges = snapshot.Edges
            .GroupBy(edge => NormalizePath(edge.FromFile), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Select(edge => NormalizePath(edge.ToFile))
                    .Where(file => !string.IsNullOrWhiteSpace(file))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                StringComparer.OrdinalIgnoreCase);

        var ordered = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // About the top half of the matches seed the list, and never fewer than three: maxResults
        // 10 walks 5 matches, maxResults 4 walks 3. With maxResults of zero or less the loop stops
        // after the first add, and the final Take returns nothing.
        foreach (var match in discovered.Take(Math.Max(3, maxResults / 2)))
        {
            var path = NormalizePath(match.Path);
            if (string.IsNullOrWhiteSpace(path))
                continue;

            if (seen.Add(path))
                ordered.Add(path);

            // Up to four distinct targets follow each seed, so related files sit right after the
            // file that references them; targets already seen still use up one of the four.
            if (outgoingEdges.TryGetValue(path, out var relatedFiles))
            {
                foreach (var relatedFile in relatedFiles.Take(4))
                {
                    if (seen.Add(relatedFile))
                        ordered.Add(relatedFile);

                    if (ordered.Count >= maxResults)
                        break;
                }
            }

            if (ordered.Count >= maxResults)
                break;
        }

        // A seed that brings the list to maxResults is still followed by one target before the
        // inner check, and Take trims that extra entry.
        return ordered.Take(maxResults).ToArray();
    }

    /// <summary>
    /// The score is the mean, over prompt words, of each word's best hit among path words (hit ×
    /// 0.9), symbol names (hit + 0.15) and edge target symbols or edge types (hit + 0.08). Each
    /// distinct matched symbol then adds 0.03, up to 0.20.
    /// </summary>
    private static ScoredGraphFile ScoreFile(
        RepositoryIndexFileEntry file,
        IReadOnlyDictionary<string, IReadOnlyList<RepositoryGraphSymbolEntry>> symbolsByFile,
        IReadOnlyDictionary<string, IReadOnlyList<RepositoryGraphEdgeEntry>> edgesByFile,
        IReadOnlyList<string> tokens)
    {
        var filePath = NormalizePath(file.Path);
        // Path words come from the whole normalized path plus the bare file name, so
        // "src/OrderService.cs" gives src, order, service and cs.
        var fileTokens = BuildSearchTokens(filePath).Concat(BuildSearchTokens(Path.GetFileNameWithoutExtension(file.Path))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var symbols = symbolsByFile.TryGetValue(filePath, out var fileSymbols)
            ? fileSymbols
            : Array.Empty<RepositoryGraphSymbolEntry>();
        var edges = edgesByFile.TryGetValue(filePath, out var fileEdges)
            ? fileEdges
            : Array.Empty<RepositoryGraphEdgeEntry>();

        double score = 0;
        var matchedSymbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var matchedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var token in tokens)
        {
            // "order" against that path hits exactly, 1.0 × 0.9 = 0.9; a prefix hit gives 0.82 ×
            // 0.9 ≈ 0.74.
            double tokenScore = ScoreTokenAgainstSet(token, fileTokens) * 0.9;
            // Only the file's own path is ever added here, so MatchedPaths holds at most one
            // entry.
            if (tokenScore > 0)
                matchedPaths.Add(file.Path);

            foreach (var symbol in symbols)
            {
                var symbolTokens = BuildSearchTokens(symbol.Name);
                var symbolScore = ScoreTokenAgainstSet(token, symbolTokens);
                if (symbolScore <= 0)
                    continue;

                // A symbol beats the path: an exact hit gives 1.15 and a prefix hit 0.97, against
                // at most 0.9 from the path.
                tokenScore = Math.Max(tokenScore, symbolScore + 0.15);
                matchedSymbols.Add(symbol.Name);
            }

            foreach (var edge in edges)
            {
                var edgeTokens = BuildSearchTokens(edge.ToSymbol)
                    .Concat(BuildSearchTokens(edge.EdgeType))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                var edgeScore = ScoreTokenAgainstSet(token, edgeTokens);
                // Edge hits give 1.08 when exact, 0.90 for a prefix and 0.70 for a substring.
                if (edgeScore > 0)
                    tokenScore = Math.Max(tokenScore, edgeScore + 0.08);
            }

            if (tokenScore > 0)
                score += tokenScore;
        }

        // If "order" scores 1.15 through a symbol and "invoice" scores nothing, the mean is 0.575,
        // and one matched symbol lifts it to 0.605.
        if (tokens.Count > 0)
            score /= tokens.Count;

        // Seven or more matched symbols reach the 0.20 ceiling (7 × 0.03 = 0.21).
        if (matchedSymbols.Count > 0)
            score = Math.Min(1.0, score + Math.Min(0.20, matchedSymbols.Count * 0.03));

        return new ScoredGraphFile(
            file.Path,
            file.FileType,
            score,
            matchedSymbols.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).Take(12).ToArray(),
            matchedPaths.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).Take(4).ToArray());
    }

    /// <summary>
    /// Lowercasing first lets the regex list only ASCII letters, so hyphens, dots and non-ASCII
    /// letters split words. "Add user-profiles API" yields user, profiles, profile and api.
    /// </summary>
    private static IReadOnlyList<string> Tokenize(string prompt)
    {
        return Regex.Matches(prompt.ToLowerInvariant(), "[a-z0-9_]+")
            .Select(match => match.Value)
            .Where(token => token.Length >= 2)
            .Where(token => !StopWords.Contains(token))
            .SelectMany(token => ExpandToken(token))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// This adds a rough singular: "categories" also gives "category" and "tests" gives "test".
    /// Three-letter words such as "bus" stay unchanged.
    /// </summary>
    private static IEnumerable<string> ExpandToken(string token)
    {
        yield return token;

        if (token.EndsWith("ies", StringComparison.OrdinalIgnoreCase) && token.Length > 3)
            yield return token[..^3] + "y";
        else if (token.Length > 3 && token.EndsWith("s", StringComparison.OrdinalIgnoreCase))
            yield return token[..^1];
    }

    /// <summary>
    /// Unlike Tokenize, this applies no stop words or plural forms, and camel case is split before
    /// lowercasing.
    /// </summary>
    private static string[] BuildSearchTokens(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Array.Empty<string>();

        return Regex.Matches(SplitCamelCase(value).ToLowerInvariant(), "[a-z0-9_]+")
            .Select(match => match.Value)
            .Where(token => token.Length >= 2)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string SplitCamelCase(string value)
    {
        // A space goes in only where a lowercase letter or digit meets an uppercase one, so
        // "HttpClient" becomes "Http Client" but "XMLParser" stays whole.
        return Regex.Replace(value ?? string.Empty, "([a-z0-9])([A-Z])", "$1 $2");
    }

    /// <summary>
    /// The first exact match returns 1.0 at once. Otherwise the best is 0.82 for a prefix either
    /// way or 0.62 for a substring either way: "pay" scores 0.82 against "payment" and 0.62 against
    /// "repay".
    /// </summary>
    private static double ScoreTokenAgainstSet(string token, IReadOnlyCollection<string> candidates)
    {
        double best = 0;
        foreach (var candidate in candidates)
        {
            if (string.Equals(candidate, token, StringComparison.OrdinalIgnoreCase))
                return 1.0;

            if (candidate.StartsWith(token, StringComparison.OrdinalIgnoreCase) ||
                token.StartsWith(candidate, StringComparison.OrdinalIgnoreCase))
            {
                best = Math.Max(best, 0.82);
                continue;
            }

            if (candidate.Contains(token, StringComparison.OrdinalIgnoreCase) ||
                token.Contains(candidate, StringComparison.OrdinalIgnoreCase))
            {
                best = Math.Max(best, 0.62);
            }
        }

        return best;
    }

    private static string NormalizePath(string? value)
    {
        // " \src\App.cs " becomes "src/App.cs", and null or blank input gives an empty string.
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().Replace('\\', '/').TrimStart('/');
    }

    /// <summary>
    /// Discover caps Score at 1.0 when copying this into FileDiscoveryMatch.
    /// </summary>
    private sealed record ScoredGraphFile(
        string Path,
        string FileType,
        double Score,
        IReadOnlyList<string> MatchedSymbols,
        IReadOnlyList<string> MatchedPaths);
}
