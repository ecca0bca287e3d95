/*
 * Keyword search over workspace source files. Build reads each file and cuts it into chunks: one
 * per symbol when the optional SymbolGraph has symbols for that file, otherwise fixed 40-line
 * windows. For each chunk it stores the path, the symbol, the line range, a hash of the whole
 * file, the snippet and a token set in _chunks. Search tokenizes the objective with the same
 * Tokenize, scores every chunk by how many terms overlap its tokens, and returns the best results.
 * Search returns nothing until Build has added chunks, and each Build replaces the previous ones.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using GarneTo.Api.Core.Agent.Workspace.Symbols;

namespace GarneTo.Api.Core.Agent.Workspace.Search;

public sealed class KeywordCodeSearchIndex : ICodeSearchIndex
{
    /// <summary>
    /// Task verbs are stop words too, so an objective such as "add a file to the project" yields no
    /// terms and Search returns an empty list.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "to", "for", "of", "in", "on", "at", "by", "with", "and", "or",
        "all", "add", "update", "change", "modify", "fix", "create", "build", "implement", "enable", "find", "file", "files",
        "code", "project", "repo", "repository", "system", "task", "request"
    };

    private readonly List<SearchChunk> _chunks = [];

    public void Build(string workspaceRoot, IReadOnlyList<string> filePaths, SymbolGraph? symbolGraph = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            throw new ArgumentException("Workspace root is required.", nameof(workspaceRoot));
        }

        var root = Path.GetFullPath(workspaceRoot);
        // Keys are normalized the same way as the file paths below, so the lookup matches
        // regardless of slash style or case.
        var symbolsByFile = (symbolGraph?.Symbols ?? [])
            .GroupBy(symbol => NormalizePath(symbol.FilePath), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);
        // The chunks are cleared first; if cancellation stops the loop, the index keeps only the
        // files processed so far.
        _chunks.Clear();

        foreach (var relativePath in filePaths.Select(path => NormalizePath(path)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var absolutePath = Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(absolutePath))
            {
                continue;
            }

            string content;
            try
            {
                content = File.ReadAllText(absolutePath);
            }
            catch (Exception)
            {
                continue;
            }

            // Every chunk from one file carries the same whole-file hash.
            var contentHash = ComputeHash(content);
            var lines = SplitLines(content);

            if (symbolsByFile.TryGetValue(relativePath, out var symbols) && symbols.Length > 0)
            {
                foreach (var symbol in symbols.Where(symbol => symbol.StartLine > 0 && symbol.EndLine >= symbol.StartLine))
                {
                    var start = Math.Max(1, symbol.StartLine);
                    var end = Math.Min(lines.Length, symbol.EndLine);
                    var snippet = string.Join(Environment.NewLine, lines.Skip(start - 1).Take(end - start + 1));
                    _chunks.Add(new SearchChunk(
                        relativePath,
                        symbol.Name,
                        start,
                        end,
                        contentHash,
                        snippet,
                        BuildTokens(relativePath, symbol.Name, snippet)));
                }

                // Files that have symbols get no fallback chunks, so lines outside every symbol
                // are not indexed.
                continue;
            }

            foreach (var chunk in BuildFallbackChunks(relativePath, contentHash, lines))
            {
                _chunks.Add(chunk);
            }
        }
    }

    public IReadOnlyList<CodeSearchResult> Search(string objective, int maxResults = 20)
    {
        var terms = Tokenize(objective);
        if (terms.Count == 0 || _chunks.Count == 0)
        {
            return [];
        }

        return _chunks
            .Select(chunk => ScoreChunk(chunk, terms))
            .Where(result => result.Score > 0)
            .OrderByDescending(result => result.Score)
            .ThenBy(result => result.FilePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(result => result.StartLine)
            .Take(Math.Clamp(maxResults, 1, 100))
            .ToArray();
    }

    /// <summary>
    /// Each term scores 1.0 for an exact token and 0.55 for a substring match in either direction,
    /// and any term found in the symbol name adds 0.75 once. The total is averaged over the terms
    /// and capped at 1. Example: terms [order, calc] against tokens {order, calculate} with symbol
    /// OrderService give (1.0 + 0.55 + 0.75) / 2 = 1.15, capped to 1.0, or 0.775 without the
    /// symbol.
    /// </summary>
    private static CodeSearchResult ScoreChunk(SearchChunk chunk, IReadOnlyList<string> terms)
    {
        var reasons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var score = 0.0;
        foreach (var term in terms)
        {
            if (chunk.Tokens.Contains(term))
            {
                reasons.Add(term);
                score += 1.0;
            }
            else if (chunk.Tokens.Any(token => token.Contains(term, StringComparison.OrdinalIgnoreCase) || term.Contains(token, StringComparison.OrdinalIgnoreCase)))
            {
                reasons.Add(term);
                score += 0.55;
            }
        }

        if (!string.IsNullOrWhiteSpace(chunk.Symbol) && terms.Any(term => chunk.Symbol.Contains(term, StringComparison.OrdinalIgnoreCase)))
        {
            score += 0.75;
        }

        return new CodeSearchResult(
            chunk.FilePath,
            chunk.StartLine,
            chunk.EndLine,
            chunk.ContentHash,
            terms.Count == 0 ? 0 : Math.Min(1.0, score / terms.Count),
            chunk.Symbol,
            chunk.Snippet,
            reasons.OrderBy(reason => reason, StringComparer.OrdinalIgnoreCase).ToArray());
    }

    private static IEnumerable<SearchChunk> BuildFallbackChunks(string relativePath, string fileHash, IReadOnlyList<string> lines)
    {
        const int linesPerChunk = 40;
        for (var start = 1; start <= lines.Count; start += linesPerChunk)
        {
            var end = Math.Min(lines.Count, start + linesPerChunk - 1);
            var snippet = string.Join(Environment.NewLine, lines.Skip(start - 1).Take(end - start + 1));
            yield return new SearchChunk(relativePath, Symbol: null, start, end, fileHash, snippet, BuildTokens(relativePath, null, snippet));
        }
    }

    private static IReadOnlySet<string> BuildTokens(string filePath, string? symbol, string content)
    {
        return Tokenize(filePath)
            .Concat(Tokenize(symbol ?? string.Empty))
            .Concat(Tokenize(content))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<string> Tokenize(string value)
    {
        // Splits camelCase, lowercases, takes runs of letters, digits and underscores, then drops
        // tokens under two characters and stop words. "GetUserEntries" becomes get, user, entries
        // and entry; "HTTPServer" stays one token, httpserver, because a split needs a lowercase
        // letter or digit before the capital.
        return Regex.Matches(SplitCamelCase(value ?? string.Empty).ToLowerInvariant(), @"[a-z0-9_]+")
            .Select(match => match.Value)
            .Where(token => token.Length >= 2)
            .Where(token => !StopWords.Contains(token))
            .SelectMany(ExpandToken)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static IEnumerable<string> ExpandToken(string token)
    {
        yield return token;
        // Singular forms are added after the stop-word check, so "users" adds "user" and "entries"
        // adds "entry"; tokens of three characters or fewer are left as they are.
        if (token.EndsWith("ies", StringComparison.OrdinalIgnoreCase) && token.Length > 3)
        {
            yield return token[..^3] + "y";
        }
        else if (token.Length > 3 && token.EndsWith('s'))
        {
            yield return token[..^1];
        }
    }

    private static string SplitCamelCase(string value)
    {
        return Regex.Replace(value, "([a-z0-9])([A-Z])", "$1 $2");
    }

    private static string[] SplitLines(string content)
    {
        // CRLF and lone CR become LF, so line numbers line up with symbol line numbers for any
        // line-ending style.
        return content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
    }

    private static string ComputeHash(string content)
    {
        // Uppercase hex SHA-256 of the decoded text encoded as UTF-8.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)));
    }

    private static string NormalizePath(string path)
    {
        return path.Replace('\\', '/').TrimStart('/');
    }

    /// <summary>
    /// Tokens hold path, symbol and snippet tokens together, so a term that appears only in the
    /// file name matches every chunk of that file.
    /// </summary>
    private sealed record SearchChunk(
        string FilePath,
        string? Symbol,
        int StartLine,
        int EndLine,
        string ContentHash,
        string Snippet,
        IReadOnlySet<string> Tokens);
}
