using System.Diagnostics;
using System.Text.Json;
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Patching.Planning;
using GarneTo.Api.Core.Agent.Tools.Data;
using GarneTo.Api.Core.Agent.Usage;
using GarneTo.Api.Core.Agent.Verification;

namespace GarneTo.Api.Core.Agent;

public sealed partial class LlmInvestigationLoop : ILlmInvestigationLoop, IContextProvider, IInvestigationReadDispatcher
{
    /// <summary>
    ///     Finds every reference to a symbol, reads up to 40 of the files that hold them, and
    ///     resolves the symbol's declaration, its first line and source, and the declaration
    ///     that encloses each reference. A symbol the finder cannot search yields no facts.
    /// </summary>
    private static LlmInvestigationLoop.SymbolFacts ResolveSymbolFactsUncached(
        string workspaceRoot,
        string symbol,
        string pathHint)
    {
        // Any failure in the finder turns into SymbolFacts.None rather than an error, so callers
        // treat an unsearchable symbol the same as one with no facts.
        IReadOnlyList<SymbolReferenceFinder.SymbolReference> references;
        try
        {
            references = SymbolReferenceFinder.Find(
                workspaceRoot,
                symbol,
                string.Empty,
                null,
                null,
                2000);
        }
        catch
        {
            return SymbolFacts.None;
        }

        var candidatePaths = references
            .Select(reference => reference.RelativePath)
            .Where(DeclarationResolver.SupportsFile)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (!string.IsNullOrWhiteSpace(pathHint) && DeclarationResolver.SupportsFile(pathHint))
        {
            // Resolve the hinted file first regardless of what the reference set says — a
            // declaration site can legitimately have zero references to its own name.
            var normalisedHint = pathHint.Replace('\\', '/').Trim();
            // Any existing copy of the hinted path, compared with either slash direction and
            // ignoring case, is dropped before the hint is put at index 0. This keeps the hint
            // from appearing twice and keeps it inside the 40 files read below.
            candidatePaths.RemoveAll(path => string.Equals(path.Replace('\\', '/'), normalisedHint, StringComparison.OrdinalIgnoreCase));
            candidatePaths.Insert(0, normalisedHint);
        }

        var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only the first 40 distinct candidates are read. With the hint at index 0 it is always
        // among them, but references in later files get no source and therefore no enclosing
        // declaration.
        foreach (var relativePath in candidatePaths.Take(MaxSymbolFactCandidateFiles))
        {
            var absolutePath = Path.Combine(workspaceRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                // A reference path or hint that resolves outside the workspace root, for example
                // through "..", is never read. Read failures are swallowed, so an unreadable file
                // is just missing from the sources and from what is resolved against them.
                if (IsInsideWorkspace(workspaceRoot, absolutePath) && File.Exists(absolutePath))
                {
                    sources[relativePath] = File.ReadAllText(absolutePath);
                }
            }
            catch
            {
            }
        }

        // Prefer the application's own files when any of them declares the symbol. Falls back
        // to every candidate when no source file declares it, so the hinted path still works
        // when it is the only declaration.
        var roles = new SourceFileRoles(workspaceRoot);
        var applicationSources = sources
            .Where(pair => roles.Classify(Path.Combine(workspaceRoot, pair.Key.Replace('/', Path.DirectorySeparatorChar))) == SourceFileRole.Source)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        // Declarations in source-role files win when at least one of them declares the symbol.
        // Otherwise every read file is searched, so a declaration that exists only in a non-source
        // file, such as the hinted one, can still be found.
        var declaringSources = applicationSources
            .Any(pair => DeclarationResolver.DeclarationLines(pair.Key, pair.Value, symbol).Count > 0)
            ? applicationSources
            : sources;

        var declaration = declaringSources.Count == 0
            ? null
            : DeclarationResolver.ResolveAcrossFiles(declaringSources, symbol);

        // The declaration's first line and source, carried on the evidence itself.
        string? firstLine = null;
        string? declarationText = null;
        // The lookup uses the full sources map, not declaringSources, because the declaration can
        // come from either set.
        if (declaration is not null && sources.TryGetValue(declaration.RelativePath, out var declaringSource))
        {
            // Line endings are normalised before splitting, so a CRLF file yields the same line
            // numbers as an LF one. StartLine is 1-based, so line 12 is lines[11]; the bound check
            // leaves firstLine null when the declaration points past the end of the file read.
            var lines = declaringSource.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
            if (declaration.StartLine - 1 < lines.Length)
            {
                firstLine = lines[declaration.StartLine - 1].Trim();
            }

            declarationText = DeclarationResolver.ResolveText(
                declaration.RelativePath,
                declaringSource,
                symbol,
                SummarizedLineChars);
        }

        // Every reference sits inside some declaration. Resolving that declaration once lets a
        // caller be read by its span instead of by its whole file.
        var enclosingByReference = new Dictionary<string, DeclarationResolver.EnclosingDeclaration>(StringComparer.OrdinalIgnoreCase);
        foreach (var reference in references.Take(MaxSymbolFactReferences))
        {
            if (sources.TryGetValue(reference.RelativePath, out var source)
                && DeclarationResolver.EnclosingAt(reference.RelativePath, source, reference.Line) is { } inside)
            {
                // The key is "path:line", the same form ProjectReferences rebuilds, so the two
                // must stay in step. Only the first MaxSymbolFactReferences references are
                // resolved, and only those whose file was read.
                enclosingByReference[EnclosingKey(reference.RelativePath, reference.Line)] = inside;
            }
        }

        // Which lines the model is being pointed at when nothing resolves to a single
        // declaration.
        var declarationCandidateLines = declaration is null
            ? declaringSources
                .SelectMany(pair => DeclarationResolver.DeclarationLines(pair.Key, pair.Value, symbol)
                    .Select(line => $"{pair.Key.Replace('\\', '/')}:{line}"))
                .Take(MaxSymbolFactReferences)
                .ToArray()
            : Array.Empty<string>();

        return new SymbolFacts(declaration, firstLine, declarationText, references, enclosingByReference, declarationCandidateLines);
    }

    private static string EnclosingKey(string relativePath, int line)
        => $"{relativePath}:{line}";

    private static bool IsInsideWorkspace(string workspaceRoot, string absolutePath)
    {
        var root = Path.GetFullPath(string.IsNullOrEmpty(workspaceRoot) ? "." : workspaceRoot);
        var relative = Path.GetRelativePath(root, Path.GetFullPath(absolutePath));
        // The relative path from root to target must not climb out. Both separator forms are
        // checked, and a rooted result means a different drive or root. For example, root "/w" and
        // target "/w/../x" give "../x", which is rejected.
        return !Path.IsPathRooted(relative)
            && relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>A bare symbol is every character of it a code identifier carries.</summary>
    internal static bool IsBareSymbolPattern(string? pattern)
    {
        // Length is checked before trimming, so surrounding whitespace counts toward the 3..80
        // limit, and a padded name can pass here while its trimmed form is shorter than 3.
        if (string.IsNullOrWhiteSpace(pattern) || pattern.Length is < 3 or > 80)
        {
            return false;
        }

        var trimmed = pattern.Trim();
        if (!char.IsLetter(trimmed[0]) && trimmed[0] != '_')
        {
            return false;
        }

        // '$' is accepted as an identifier character, but only after the first character, which
        // must be a letter or '_'.
        return trimmed.All(character => char.IsLetterOrDigit(character) || character is '$' or '_');
    }

    private static bool IsApplicationCode(
        string workspaceRoot,
        string relativePath,
        SourceFileRoles roles,
        IReadOnlySet<SourceFileRole> included)
    {
        // Ordinary source is always application code; any other role only when it was
        // included.
        var role = roles.Classify(
            Path.Combine(workspaceRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        return role == SourceFileRole.Source || included.Contains(role);
    }

    /// <summary>
    ///     References as they are given to the model. When the enclosing declaration is known it
    ///     arrives with the reference, so the model obtains the usage and the handler it must
    ///     read in one result instead of one result and a follow-up read.
    /// </summary>
    private static object[] ProjectReferences(
        IReadOnlyList<SymbolReferenceFinder.SymbolReference> references,
        IReadOnlyDictionary<string, DeclarationResolver.EnclosingDeclaration>? enclosingByReference = null)
        => references
            .Take(MaxSymbolFactReferences)
            .Select(reference =>
            {
                DeclarationResolver.EnclosingDeclaration? inside = null;
                // A reference with no enclosing entry, or a call that passes no dictionary, gets
                // enclosed = null rather than being dropped.
                enclosingByReference?.TryGetValue(EnclosingKey(reference.RelativePath, reference.Line), out inside);
                return new
                {
                    path = reference.RelativePath,
                    line = reference.Line,
                    kind = reference.Kind == SymbolReferenceFinder.ReferenceKind.Import ? "import" : "usage",
                    evidence = reference.Text.Length > SummarizedLineChars
                        ? reference.Text[..SummarizedLineChars]
                        : reference.Text,
                    enclosed = inside is null
                        ? (object?)null
                        : new { function = inside.Symbol, startLine = inside.Range.StartLine, endLine = inside.Range.EndLine }
                };
            })
            .ToArray();

    private ToolExecutionObservation FindDeclaration(
        LlmInvestigationRequest request,
        string workspaceRoot,
        JsonElement arguments)
    {
        var symbol = GetString(arguments, "symbol", required: true);
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return new ToolExecutionObservation(
                false,
                BuildToolObservation("find_declaration", false, "A 'symbol' is required.", null, null, null),
                Array.Empty<string>(),
                null,
                false);
        }

        var facts = ResolveSymbolFacts(workspaceRoot, symbol, GetString(arguments, "path", required: false));
        // A null declaration still counts as a successful observation. Every referencing file is
        // returned as touched, because the references are the useful answer.
        if (facts.Declaration is null)
        {
            // A definite "no single declaration" beats a confident wrong answer, and the
            // references below still locate every mention of the symbol precisely.
            return new ToolExecutionObservation(
                true,
                BuildToolObservation(
                    "find_declaration",
                    true,
                    "No single declaration of '" + symbol + "' could be resolved — it may be declared " +
                        "in more than one file, or in a language this resolver does not parse. The " +
                        "references below are still exact.",
                    new
                    {
                        resolved = false,
                        references = ProjectReferences(facts.References, facts.EnclosingByReference)
                    },
                    null,
                    null),
                facts.References
                    .Select(reference => reference.RelativePath)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                null,
                false);
        }

        var declaration = facts.Declaration;
        return new ToolExecutionObservation(
            true,
            BuildToolObservation(
                "find_declaration",
                true,
                $"'{symbol}' is declared at {declaration.RelativePath}:{declaration.StartLine}-{declaration.EndLine} " +
                    $"({declaration.LineCount} lines). The declaration's source is below — this is exact, and " +
                    "reading the file around it adds nothing.",
                new
                {
                    resolved = true,
                    path = declaration.RelativePath,
                    startLine = declaration.StartLine,
                    endLine = declaration.EndLine,
                    firstLine = facts.DeclarationFirstLine,
                    declaration = facts.DeclarationText
                },
                null,
                null),
            new[] { declaration.RelativePath },
            null,
            false);
    }

    /// <summary>
    ///     Runs one read-only SELECT against the workspace's own database and observes its rows.
    ///
    ///     The provider and the connection string are the stack's: they are read from the
    ///     registration and configuration the project itself declares. A workspace without a
    ///     database the probe can open gets a definite answer instead, so a model never spends
    ///     the on-demand budget on data it cannot reach.
    /// </summary>
    private async Task<ToolExecutionObservation> QueryDataAsync(
        string workspaceRoot,
        JsonElement arguments,
        CancellationToken cancellationToken)
    {
        var sql = GetString(arguments, "sql", required: true);
        if (string.IsNullOrWhiteSpace(sql))
        {
            return new ToolExecutionObservation(
                false,
                BuildToolObservation(
                    "query_data",
                    false,
                    "A 'sql' statement is required.",
                    null,
                    null,
                    null),
                Array.Empty<string>(),
                null,
                false);
        }

        var (provider, connectionString) = WorkspaceDataSource.Discover(workspaceRoot);
        // When no supported provider or no connection string is found, the method returns before
        // the timing scope opens, so nothing is measured.
        if (provider == DataProvider.Unknown || string.IsNullOrWhiteSpace(connectionString))
        {
            return new ToolExecutionObservation(
                false,
                BuildToolObservation(
                    "query_data",
                    false,
                    "This workspace does not declare a database this probe can open — no provider " +
                        "registered in its startup, or no connection string in its configuration. " +
                        "Answer from the source, or say what data you would need.",
                    null,
                    null,
                    null),
                Array.Empty<string>(),
                null,
                false);
        }

        // This is the one observation made by running the workspace's own database rather than
        // reading its source. The comparison happens here, where the rows are in hand, so an
        // answer that conflicts with the data is caught rather than relayed.
        using var proofTiming = RunPhaseTiming.Measure(RunPhase.Proof);
        // The stopwatch starts before expectedRows is parsed, so the elapsed time given to the
        // proof also covers parsing as well as the query.
        var queryClock = Stopwatch.StartNew();

        // Optional: the rows the caller expects to exist. Their presence switches the proof
        // from "how many rows matched" — which says nothing about whether the right ones
        // did — to a comparison the agent can act on.
        IReadOnlyList<IReadOnlyDictionary<string, string?>>? expected = null;
        if (arguments.TryGetProperty("expectedRows", out var expectedElement)
            && expectedElement.ValueKind != JsonValueKind.Null)
        {
            // expectedRows must deserialize to an array of at most 200 non-null objects. Anything
            // else throws a JsonException out of this method instead of returning a failed
            // observation. An explicit JSON null is the same as leaving the property out.
            var rows = JsonSerializer.Deserialize<Dictionary<string, string?>[]>(expectedElement);
            if (rows is null || rows.Length > 200 || rows.Any(row => row is null))
            {
                throw new JsonException("expectedRows must be an array of at most 200 objects with string/null values.");
            }

            expected = rows;
        }

        var result = await WorkspaceDataProbe.RunAsync(
            provider,
            connectionString,
            sql,
            GetInt(arguments, "maxRows", 50),
            cancellationToken);

        return new ToolExecutionObservation(
            result.Succeeded,
            BuildToolObservation(
                "query_data",
                result.Succeeded,
                result.Message,
                new
                {
                    rows = result.Rows,
                    truncated = result.Truncated
                },
                null,
                null),
            Array.Empty<string>(),
            null,
            false)
        {
            // When no claim is given, the SQL text is used as the claim. The proof is attached
            // even when the query failed, so Compare receives the failed result too.
            Proof = DataProbeProof.Compare(
                GetString(arguments, "claim", required: false) ?? sql, sql, result, expected, queryClock.Elapsed.TotalMilliseconds)
        };
    }

    private ToolExecutionObservation FindReferences(
        LlmInvestigationRequest request,
        string workspaceRoot,
        JsonElement arguments)
    {
        var symbol = GetString(arguments, "symbol", required: true);
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return new ToolExecutionObservation(
                false,
                BuildToolObservation("find_references", false, "A 'symbol' is required.", null, null, null),
                Array.Empty<string>(),
                null,
                false);
        }

        // ResolveSymbolFacts is given no path hint here. Only the reference list and the enclosing
        // map are used; the declaration is ignored.
        var facts = ResolveSymbolFacts(workspaceRoot, symbol, null);
        var roles = new SourceFileRoles(workspaceRoot);

        var included = ReadIncludedRoles(arguments);
        // Anything held back from the result is counted in what the model is told.
        var leftOut = CountLeftOut(facts.References
            .Select(reference => reference.RelativePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(path => (Path: path, Role: roles.Classify(Path.Combine(workspaceRoot, path.Replace('/', Path.DirectorySeparatorChar)))))
            .Where(entry => entry.Role != SourceFileRole.Source && !included.Contains(entry.Role)));

        // The filter uses the same role rule as leftOut, so every file is either in the result or
        // counted as left out.
        var references = facts.References
            .Where(reference => IsApplicationCode(workspaceRoot, reference.RelativePath, roles, included))
            .ToArray();

        // When every reference was filtered out as non-application code, the message says so
        // and DescribeLeftOut is appended instead of the zero-references message.
        if (references.Length == 0)
        {
            return new ToolExecutionObservation(
                true,
                BuildToolObservation(
                    "find_references",
                    true,
                    facts.References.Count == 0
                        ? "Nothing references '" + symbol + "' anywhere in the workspace. If the symbol is " +
                            "expected to be used, the name is wrong — resolve the real one rather than " +
                            "searching variants of this."
                        : "No application code references '" + symbol + "'; every reference is in files " +
                            "held back from this result." + DescribeLeftOut(leftOut),
                    new
                    {
                        references = Array.Empty<object>(),
                        leftOut
                    },
                    null,
                    null),
                Array.Empty<string>(),
                null,
                false);
        }

        // Usages are whatever is not an import, so the two counts always add up to
        // references.Length.
        var imports = references.Count(reference => reference.Kind == SymbolReferenceFinder.ReferenceKind.Import);
        return new ToolExecutionObservation(
            true,
            BuildToolObservation(
                "find_references",
                true,
                $"'{symbol}' is referenced {references.Length} time(s) — {imports} import(s) and " +
                    $"{references.Length - imports} usage(s). This is the complete set in the application " +
                    "code. Each usage names the declaration it sits inside: resolve that declaration to " +
                    "read it, rather than opening the file." + DescribeLeftOut(leftOut),
                new
                {
                    references = ProjectReferences(references, facts.EnclosingByReference),
                    leftOut
                },
                null,
                null),
            references
                .Select(reference => reference.RelativePath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            null,
            false);
    }

    private ToolExecutionObservation FindRouteHandler(
        LlmInvestigationRequest request,
        string workspaceRoot,
        JsonElement arguments)
    {
        var url = GetString(arguments, "url", required: true);
        var segments = ExtractDistinctiveRouteSegments(url);
        if (segments.Count == 0)
        {
            return new ToolExecutionObservation(
                false,
                BuildToolObservation(
                    "find_route_handler",
                    false,
                    $"'{url}' has no distinctive path segment to look for — every segment is a parameter " +
                        "or a prefix that appears on every route. Search for the client method name or " +
                        "the handler name instead.",
                    null,
                    null,
                    null),
                Array.Empty<string>(),
                null,
                false);
        }

        // The segments are matched together against every candidate file. A file naming three of
        // them is the handler — the client, a test, and the route all name `authConfig`, and the
        // handler is the one that names the rest of the path as well.
        var matched = new Dictionary<string, (int Segments, List<object> Examples)>(StringComparer.OrdinalIgnoreCase);
        // Every allowed text file under the root is scanned once per segment, so the cost grows
        // with file count times segment count.
        foreach (var path in Directory
                     .EnumerateFiles(workspaceRoot, "*", SearchOption.AllDirectories)
                     .Where(candidate => IsAllowedFilePath(candidate) && IsLikelyTextFile(candidate)))
        {
            var relative = ToRelativePath(workspaceRoot, path);
            foreach (var segment in segments)
            {
                // At most 2 matching lines are taken per segment. Examples stop growing only once
                // 4 are stored, so a file can hold up to 5 (3 plus 2). Segments counts how many
                // distinct segments matched, not how many lines.
                var examples = SearchFileLines(path, segment).Take(2).Cast<object>().ToArray();
                if (examples.Length == 0)
                {
                    continue;
                }

                // The tuple is a value copy, so it must be written back to the dictionary after
                // the increment.
                var current = matched.TryGetValue(relative, out var value)
                    ? value
                    : (Segments: 0, Examples: new List<object>());
                current.Segments++;
                if (current.Examples.Count < 4)
                {
                    current.Examples.AddRange(examples);
                }

                matched[relative] = current;
            }
        }

        // Files naming the most segments come first; the shorter path wins a tie.
        var candidates = matched
            .OrderByDescending(pair => pair.Value.Segments)
            .ThenBy(pair => pair.Key.Length)
            .Take(8)
            .Select(pair => new { path = pair.Key, segments = pair.Value.Segments, matches = pair.Value.Examples })
            .ToArray();

        if (candidates.Length == 0)
        {
            return new ToolExecutionObservation(
                false,
                BuildToolObservation(
                    "find_route_handler",
                    false,
                    "No file contains any of " + string.Join(", ", segments.Select(segment => $"'{segment}'")) + ". " +
                        "The route may be assembled from variables rather than written as a literal — " +
                        "follow the client call's own constants instead.",
                    new { url, segments },
                    null,
                    null),
                Array.Empty<string>(),
                null,
                false);
        }

        var narrative = $"Searched for {string.Join(", ", segments.Select(segment => $"'{segment}'"))} from '{url}'. " +
                        $"{candidates.Length} file(s) contain them; the one matching the most segments is most " +
                        "likely the declaration. Read it to confirm the handler before concluding.";

        return new ToolExecutionObservation(
            true,
            BuildToolObservation(
                "find_route_handler",
                true,
                narrative,
                new { url, segments, candidates },
                null,
                null),
            candidates.Select(candidate => candidate.path).ToArray(),
            null,
            false);
    }

    /// <summary>
    /// What is known of one symbol: its single declaration (null when none or several resolve), that
    /// declaration's first line and source, every reference with the declaration enclosing it, and the
    /// candidate declaration lines when no single declaration resolved.
    /// </summary>
    private sealed record SymbolFacts(
        DeclarationResolver.DeclarationRange? Declaration,
        string? DeclarationFirstLine,
        string? DeclarationText,
        IReadOnlyList<SymbolReferenceFinder.SymbolReference> References,
        IReadOnlyDictionary<string, DeclarationResolver.EnclosingDeclaration> EnclosingByReference,
        IReadOnlyList<string> DeclaredAt)
    {
        public static readonly SymbolFacts None = new(
            null, null, null, [], new Dictionary<string, DeclarationResolver.EnclosingDeclaration>(), []);

        public bool HasAnything => Declaration is not null || References.Count > 0 || DeclaredAt.Count > 0;
    }
}
