/*
 * Picks repository files that match a free-text prompt by trying a cascade of strategies and
 * returning the first one that yields anything. The prompt is tokenized once. The repository graph
 * service is asked first. If it finds nothing, a single target keyword is chosen from the tokens
 * and matched against file names (level 1), then against indexed symbols (level 2). As a last
 * resort, every file is scored token by token against its name, path and symbols. The injected
 * services are the only collaborators, and the index snapshot is read once per call.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Repository;

public sealed class FileDiscoveryService : IFileDiscoveryService
{
    /// <summary>
    /// Minimum averaged score a file needs in the last-resort scoring pass to be returned.
    /// </summary>
    private const double SemanticMatchThreshold = 0.55;
    /// <summary>
    /// Fixed score for level 2 symbol matches. ScoreTokenAgainstSet also uses it as its
    /// prefix-match score, so changing it shifts both.
    /// </summary>
    private const double SymbolMatchScore = 0.82;
    /// <summary>
    /// Score given to every level 1 filename match.
    /// </summary>
    private const double DirectMatchScore = 1.0;

    /// <summary>
    /// Prompt words dropped before matching: articles, generic verbs and nouns, and file
    /// extensions. Lookups ignore case.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "to", "for", "of", "in", "on", "at", "by", "with", "and", "or",
        "all", "add", "update", "change", "modify", "fix", "create", "build", "implement",
        "enable", "find", "file", "files", "code", "project", "repo", "repository",
        "system", "task", "request", "md", "cs", "ts", "js", "jsx", "tsx", "json",
        "xml", "yaml", "yml", "txt", "css", "scss", "html", "cshtml", "razor", "sql",
        "config", "props", "targets"
    };

    /// <summary>
    /// Words naming a code role. ExtractTargetKeyword ranks these ahead of any other scoring token,
    /// and its typo fallback snaps near-misses onto them.
    /// </summary>
    private static readonly HashSet<string> ScopeKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "controller", "controllers", "service", "services", "repository", "repositories", "helper", "helpers",
        "handler", "handlers", "provider", "providers", "validator", "validators", "model", "models",
        "component", "components", "page", "pages", "view", "views", "module", "modules", "interface", "interfaces",
        "manager", "managers", "executor", "executors", "endpoint", "endpoints", "class", "classes", "function", "functions",
        "method", "methods"
    };

    private readonly IRepositoryGraphService _repositoryGraphService;
    private readonly IRepositoryIndexService _repositoryIndexService;
    private readonly ILogger<FileDiscoveryService> _logger;

    public FileDiscoveryService(
        IRepositoryGraphService repositoryGraphService,
        IRepositoryIndexService repositoryIndexService,
    ILogger<FileDiscoveryService> logger)
    {
        _repositoryGraphService = repositoryGraphService;
        _repositoryIndexService = repositoryIndexService;
        _logger = logger;
    }

    /// <summary>
    /// Returns an empty response for a blank prompt or for one with no usable tokens. maxResults
    /// defaults to 8 and is clamped to 5..20, so a request for 1 still allows up to 5 and a request
    /// for 50 allows 20. The stages are never merged.
    /// </summary>
    public FileDiscoveryResponse Discover(string prompt, int? maxResults = null)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return new FileDiscoveryResponse();
        }

        var tokens = Tokenize(prompt);
        if (tokens.Count == 0)
        {
            return new FileDiscoveryResponse();
        }

        var snapshot = _repositoryIndexService.GetSnapshot();
        var limit = Math.Clamp(maxResults ?? 8, 5, 20);
        // The graph service receives the raw prompt rather than the tokens, so it applies its own
        // parsing.
        var graphMatches = _repositoryGraphService.Discover(prompt, limit);
        if (graphMatches.Count > 0)
        {
            _logger.LogInformation("Matched files from repository graph: {Count} files={Files}", graphMatches.Count, graphMatches.Select(match => match.Path).ToArray());
            return new FileDiscoveryResponse { Files = graphMatches };
        }

        // One token from the prompt drives both keyword stages below.
        var targetKeyword = ExtractTargetKeyword(prompt, tokens, snapshot.Files);
        _logger.LogInformation("FileResolver target: {Target}", targetKeyword ?? "<none>");

        var level1Matches = ResolveLevel1Matches(snapshot.Files, targetKeyword, limit);
        if (level1Matches.Length > 0)
        {
            _logger.LogInformation("Matched files (level 1): {Count} files={Files}", level1Matches.Length, level1Matches.Select(match => match.Path).ToArray());
            return new FileDiscoveryResponse { Files = level1Matches };
        }

        var level2Matches = ResolveLevel2Matches(snapshot.Files, targetKeyword, limit);
        if (level2Matches.Length > 0)
        {
            return new FileDiscoveryResponse { Files = level2Matches };
        }

        // Last resort: each file is scored against all tokens. Ties are broken by the number of
        // matched symbols and then by path ignoring case, which keeps the order stable.
        var scored = snapshot.Files
            .Select(file => ScoreFile(file, tokens))
            .Where(scored => scored.Score >= SemanticMatchThreshold)
            .OrderByDescending(scored => scored.Score)
            .ThenByDescending(scored => scored.SymbolMatchCount)
            .ThenBy(scored => scored.File.Path, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .Select(scored => new FileDiscoveryMatch
            {
                Path = scored.File.Path,
                FileType = scored.File.FileType,
                Score = scored.Score,
                MatchedSymbols = scored.MatchedSymbols,
                MatchedPaths = scored.MatchedPaths
            })
            .ToArray();

        return new FileDiscoveryResponse { Files = scored };
    }

    /// <summary>
    /// Level 1 keeps files whose normalized name, without extension, contains the keyword or its
    /// singular. For example, "controllers" gives "controller", and "OrderController.cs" normalizes
    /// to "ordercontroller", which matches. Results are sorted by path, not by relevance, because
    /// every hit scores 1.0.
    /// </summary>
    private static FileDiscoveryMatch[] ResolveLevel1Matches(
        IReadOnlyList<RepositoryIndexFileEntry> files,
        string? targetKeyword,
        int limit)
    {
        if (string.IsNullOrWhiteSpace(targetKeyword))
        {
            return Array.Empty<FileDiscoveryMatch>();
        }

        var singularKeyword = TrimPlural(targetKeyword);
        var results = files
            .Where(file => IsDirectFileMatch(file.Path, targetKeyword, singularKeyword))
            .Select(file => new FileDiscoveryMatch
            {
                Path = file.Path,
                FileType = file.FileType,
                Score = DirectMatchScore,
                MatchedSymbols = Array.Empty<string>(),
                MatchedPaths = new[] { file.Path }
            })
            .DistinctBy(match => match.Path, StringComparer.OrdinalIgnoreCase)
            .OrderBy(match => match.Path, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .ToArray();

        return results;
    }

    /// <summary>
    /// Level 2 keeps files with at least one symbol that contains the normalized singular keyword
    /// or lies within one edit of it. Files with more such symbols come first.
    /// </summary>
    private static FileDiscoveryMatch[] ResolveLevel2Matches(
        IReadOnlyList<RepositoryIndexFileEntry> files,
        string? targetKeyword,
        int limit)
    {
        if (string.IsNullOrWhiteSpace(targetKeyword))
        {
            return Array.Empty<FileDiscoveryMatch>();
        }

        // Normalizing can leave nothing. A token such as "__" passes Tokenize but is empty once
        // underscores are stripped.
        var normalizedKeyword = NormalizeForMatch(TrimPlural(targetKeyword));
        if (string.IsNullOrWhiteSpace(normalizedKeyword))
        {
            return Array.Empty<FileDiscoveryMatch>();
        }

        return files
            .Select(file => new
            {
                File = file,
                MatchedSymbols = file.Symbols
                    .Where(symbol => SymbolMatches(symbol, normalizedKeyword))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(symbol => symbol, StringComparer.OrdinalIgnoreCase)
                    .ToArray()
            })
            .Where(result => result.MatchedSymbols.Length > 0)
            .OrderByDescending(result => result.MatchedSymbols.Length)
            .ThenBy(result => result.File.Path, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .Select(result => new FileDiscoveryMatch
            {
                Path = result.File.Path,
                FileType = result.File.FileType,
                Score = SymbolMatchScore,
                MatchedSymbols = result.MatchedSymbols,
                MatchedPaths = Array.Empty<string>()
            })
            .ToArray();
    }

    /// <summary>
    /// For each token, takes the best of the filename, symbol (+0.05) and path (+0.02) scores, each
    /// capped at 1.0. The sum is divided by the total token count, so tokens that match nothing
    /// pull the average down. Each distinct matched symbol then adds 0.03, up to +0.12. Example:
    /// tokens ["order","invoice"] and a symbol "OrderId" give (1.0 + 0) / 2 = 0.5, plus 0.03, for
    /// 0.53. That is below 0.55, so the file is dropped.
    /// </summary>
    private static ScoredFile ScoreFile(RepositoryIndexFileEntry file, IReadOnlyList<string> tokens)
    {
        var filenameTokens = BuildSearchTokens(Path.GetFileNameWithoutExtension(file.Path));
        // Every segment is tokenized, including the file name with its extension, so extension
        // words such as "cs" become path tokens as well.
        var pathTokens = file.Path
            .Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .SelectMany(BuildSearchTokens)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var symbolTokens = file.Symbols
            .SelectMany(BuildSearchTokens)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var matchedSymbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var matchedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var matchedDependencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var scoreSum = 0d;
        var scoredTerms = 0;

        foreach (var token in tokens)
        {
            var bestScore = 0.0;

            // A filename hit records only the file name, while a path hit below records the full
            // path.
            var filenameScore = ScoreTokenAgainstSet(token, filenameTokens);
            if (filenameScore > 0)
            {
                bestScore = Math.Max(bestScore, filenameScore);
                matchedPaths.Add(Path.GetFileName(file.Path));
            }

            // Each symbol is tokenized on its own so that every matching symbol is recorded by
            // name.
            foreach (var symbol in file.Symbols)
            {
                var symbolScore = ScoreTokenAgainstSet(token, BuildSearchTokens(symbol));
                if (symbolScore > 0)
                {
                    matchedSymbols.Add(symbol);
                    bestScore = Math.Max(bestScore, Math.Min(1.0, symbolScore + 0.05));
                }
            }

            var pathScore = ScoreTokenAgainstSet(token, pathTokens);
            if (pathScore > 0)
            {
                matchedPaths.Add(file.Path);
                bestScore = Math.Max(bestScore, Math.Min(1.0, pathScore + 0.02));
            }

            if (bestScore > 0)
            {
                scoreSum += bestScore;
                scoredTerms++;
            }
        }

        // The divisor is tokens.Count, not scoredTerms, so partial coverage is penalized.
        var score = scoredTerms == 0
            ? 0d
            : scoreSum / Math.Max(1, tokens.Count);

        if (matchedSymbols.Count > 0)
        {
            score = Math.Min(1.0, score + Math.Min(0.12, matchedSymbols.Count * 0.03));
        }

        return new ScoredFile(
            file,
            score,
            matchedSymbols.OrderBy(symbol => symbol, StringComparer.OrdinalIgnoreCase).ToArray(),
            matchedPaths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray(),
            matchedDependencies.OrderBy(dependency => dependency, StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// Lowercases the prompt, takes runs of letters, digits and underscores, and drops
    /// one-character words and stop words. It then adds singular forms and removes duplicates.
    /// Example: "Fix the Users service" gives ["users","user","service"]. Both forms of a plural
    /// count toward the divisor in ScoreFile.
    /// </summary>
    private static List<string> Tokenize(string prompt)
    {
        var tokens = System.Text.RegularExpressions.Regex.Matches(prompt.ToLowerInvariant(), "[a-z0-9_]+")
            .Select(match => match.Value)
            .Where(token => token.Length >= 2)
            .Where(token => !StopWords.Contains(token))
            .SelectMany(ExpandToken)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return tokens;
    }

    /// <summary>
    /// Yields the token, then its singular form if that differs.
    /// </summary>
    private static IEnumerable<string> ExpandToken(string token)
    {
        yield return token;

        var singular = TrimPlural(token);
        if (!string.Equals(singular, token, StringComparison.OrdinalIgnoreCase))
        {
            yield return singular;
        }
    }

    /// <summary>
    /// Unlike Tokenize, this splits camel case and keeps stop words. "getUserById" becomes
    /// ["get","user","by","id"]. Runs of capitals are not split, so "HTTPClient" stays
    /// "httpclient".
    /// </summary>
    private static string[] BuildSearchTokens(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }

        var normalized = SplitCamelCase(value).ToLowerInvariant();
        return System.Text.RegularExpressions.Regex.Matches(normalized, "[a-z0-9_]+")
            .Select(match => match.Value)
            .Where(token => token.Length >= 2)
            .SelectMany(ExpandToken)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// An exact match returns 1.0 at once. A prefix in either direction gives 0.82, and containment
    /// in either direction gives 0.68. Otherwise the result is 0, including for an empty candidate
    /// set. Example: "order" against "orders" scores 0.82.
    /// </summary>
    private static double ScoreTokenAgainstSet(string token, IReadOnlyCollection<string> candidates)
    {
        var best = 0.0;

        foreach (var candidate in candidates)
        {
            if (string.Equals(candidate, token, StringComparison.OrdinalIgnoreCase))
            {
                return 1.0;
            }

            if (candidate.StartsWith(token, StringComparison.OrdinalIgnoreCase) ||
                token.StartsWith(candidate, StringComparison.OrdinalIgnoreCase))
            {
                best = Math.Max(best, SymbolMatchScore);
                continue;
            }

            if (candidate.Contains(token, StringComparison.OrdinalIgnoreCase) ||
                token.Contains(candidate, StringComparison.OrdinalIgnoreCase))
            {
                best = Math.Max(best, 0.68);
            }
        }

        return best;
    }

    /// <summary>
    /// Inserts a space wherever a lowercase letter or digit is followed by an uppercase letter.
    /// </summary>
    private static string SplitCamelCase(string value)
    {
        return System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, "([a-z0-9])([A-Z])", "$1 $2");
    }

    /// <summary>
    /// Among tokens with a positive structural score, scope keywords come first, then higher
    /// scores, then alphabetical order. If no token scores, the tokens are walked in prompt order.
    /// The first one that is a scope keyword is returned, or else the first whose singular is
    /// within one edit of a keyword's singular, trying shorter keywords first. For example,
    /// "servce" maps to "service". If neither applies, the first token is returned.
    /// </summary>
    private static string? ExtractTargetKeyword(string prompt, IReadOnlyList<string> tokens, IReadOnlyList<RepositoryIndexFileEntry> files)
    {
        var scoredTokens = tokens
            .Select(token => new
            {
                Token = token,
                Score = ScoreTargetKeyword(token, files),
                IsScopeKeyword = ScopeKeywords.Contains(token)
            })
            .Where(result => result.Score > 0)
            .OrderByDescending(result => result.IsScopeKeyword)
            .ThenByDescending(result => result.Score)
            .ThenBy(result => result.Token, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (scoredTokens.Length > 0)
        {
            return scoredTokens[0].Token;
        }

        foreach (var token in tokens)
        {
            if (ScopeKeywords.Contains(token))
            {
                return token;
            }

            var typoCandidate = ScopeKeywords
                .OrderBy(keyword => keyword.Length)
                .FirstOrDefault(keyword => EditDistanceWithin(TrimPlural(keyword), TrimPlural(token), 1));

            if (!string.IsNullOrWhiteSpace(typoCandidate))
            {
                return typoCandidate;
            }
        }

        return tokens.FirstOrDefault();
    }

    /// <summary>
    /// Adds up over all files. A folder segment equal to the normalized singular token, or an
    /// extensionless path ending with it, gives +6. A normalized file name containing it gives +5,
    /// and a matching symbol gives +2. Example: "services" becomes "service". For
    /// "src/Services/OrderService.cs" the folder "services" is not equal to "service", so there is
    /// no +6. The name gives +5 and the symbol gives +2, for 7.
    /// </summary>
    private static int ScoreTargetKeyword(string token, IReadOnlyList<RepositoryIndexFileEntry> files)
    {
        var singularToken = TrimPlural(token);
        var normalizedToken = NormalizeForMatch(singularToken);
        if (string.IsNullOrWhiteSpace(normalizedToken))
        {
            return 0;
        }

        var structureMatches = 0;
        foreach (var file in files)
        {
            var normalizedPath = "/" + NormalizePath(file.Path).ToLowerInvariant();
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(file.Path);
            var normalizedFileName = NormalizeForMatch(fileNameWithoutExtension);

            if (normalizedPath.Contains("/" + normalizedToken + "/", StringComparison.Ordinal) ||
                normalizedPath.EndsWith("/" + normalizedToken, StringComparison.Ordinal))
            {
                structureMatches += 6;
            }

            if (normalizedFileName.EndsWith(normalizedToken, StringComparison.Ordinal) ||
                normalizedFileName.Contains(normalizedToken, StringComparison.Ordinal))
            {
                structureMatches += 5;
            }

            if (file.Symbols.Any(symbol => SymbolMatches(symbol, normalizedToken)))
            {
                structureMatches += 2;
            }
        }

        return structureMatches;
    }

    /// <summary>
    /// Both sides are reduced to lowercase alphanumerics. A name that normalizes to nothing never
    /// matches.
    /// </summary>
    private static bool IsDirectFileMatch(string path, string targetKeyword, string singularKeyword)
    {
        var normalizedTarget = NormalizeForMatch(targetKeyword);
        var normalizedSingular = NormalizeForMatch(singularKeyword);
        var normalizedName = NormalizeForMatch(Path.GetFileNameWithoutExtension(path));

        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            return false;
        }

        return (!string.IsNullOrWhiteSpace(normalizedTarget) && normalizedName.Contains(normalizedTarget, StringComparison.Ordinal))
            || (!string.IsNullOrWhiteSpace(normalizedSingular) && normalizedName.Contains(normalizedSingular, StringComparison.Ordinal));
    }

    /// <summary>
    /// Matches by containment or by one edit, so a symbol "Ordr" matches the keyword "order".
    /// </summary>
    private static bool SymbolMatches(string symbol, string normalizedKeyword)
    {
        var normalizedSymbol = NormalizeForMatch(symbol);
        if (string.IsNullOrWhiteSpace(normalizedSymbol))
        {
            return false;
        }

        return normalizedSymbol.Contains(normalizedKeyword, StringComparison.Ordinal)
            || EditDistanceWithin(normalizedSymbol, normalizedKeyword, 1);
    }

    /// <summary>
    /// Strips every non-alphanumeric character, underscores included, and lowercases the rest:
    /// "Order_Service-v2" becomes "orderservicev2".
    /// </summary>
    private static string NormalizeForMatch(string value)
    {
        return System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, "[^a-zA-Z0-9]+", string.Empty).ToLowerInvariant();
    }

    /// <summary>
    /// Unifies separators and drops leading slashes so that ScoreTargetKeyword can prefix "/" once
    /// and test whole segments.
    /// </summary>
    private static string NormalizePath(string path)
    {
        return path.Replace('\\', '/').TrimStart('/');
    }

    /// <summary>
    /// The length guard leaves three-letter words such as "bus" alone. Longer words ending in "s"
    /// are treated as plural, so "class" is trimmed to "clas".
    /// </summary>
    private static bool TokenLooksPlural(string token)
    {
        return token.Length > 3 && token.EndsWith("s", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "ies" becomes "y" ("repositories" gives "repository"). Otherwise a trailing "s" is dropped
    /// under the rule above.
    /// </summary>
    private static string TrimPlural(string token)
    {
        if (token.EndsWith("ies", StringComparison.OrdinalIgnoreCase) && token.Length > 3)
        {
            return token[..^3] + "y";
        }

        return TokenLooksPlural(token) ? token[..^1] : token;
    }

    /// <summary>
    /// Levenshtein distance computed with two rolling rows. It returns false early when the length
    /// gap exceeds the limit, or when every cell of a row does, because later rows can never fall
    /// below that row's minimum. Example: "servce" against "service" has distance 1, so the result
    /// is true.
    /// </summary>
    private static bool EditDistanceWithin(string left, string right, int maxDistance)
    {
        if (string.Equals(left, right, StringComparison.Ordinal))
        {
            return true;
        }

        if (Math.Abs(left.Length - right.Length) > maxDistance)
        {
            return false;
        }

        var previous = new int[right.Length + 1];
        var current = new int[right.Length + 1];

        for (var j = 0; j <= right.Length; j++)
        {
            previous[j] = j;
        }

        for (var i = 1; i <= left.Length; i++)
        {
            current[0] = i;
            var rowMin = current[0];

            for (var j = 1; j <= right.Length; j++)
            {
                var cost = left[i - 1] == right[j - 1] ? 0 : 1;
                current[j] = Math.Min(
                    Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + cost);
                rowMin = Math.Min(rowMin, current[j]);
            }

            // Every cell exceeds the limit, so the final distance must as well.
            if (rowMin > maxDistance)
            {
                return false;
            }

            (previous, current) = (current, previous);
        }

        // After the last swap, previous holds the final row, so its last cell is the full
        // distance.
        return previous[right.Length] <= maxDistance;
    }

    /// <summary>
    /// The result of ScoreFile. Discover uses SymbolMatchCount as its second sort key.
    /// </summary>
    private sealed record ScoredFile(
        RepositoryIndexFileEntry File,
        double Score,
        IReadOnlyList<string> MatchedSymbols,
        IReadOnlyList<string> MatchedPaths,
        IReadOnlyList<string> MatchedDependencies)
    {
        public int SymbolMatchCount => MatchedSymbols.Count;
    }
}
