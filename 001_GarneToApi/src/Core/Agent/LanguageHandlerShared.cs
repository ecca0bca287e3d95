/*
 * Provides fallback helpers for language handlers: it turns outline members into method and symbol
 * descriptors, finds symbol usages and file dependencies with regular expressions, and checks or
 * infers block boundaries from raw text. Text-based callers share SplitLines, so CRLF endings and
 * one trailing newline are treated the same everywhere. Line numbers are 1-based, or offset from a
 * caller-supplied baseLine when content is a fragment of a larger file. For dependencies, a lookup
 * of declared names is built over all files first, and each import or inheritance reference is
 * resolved through it into deduplicated, sorted edges from the declaring file to the referencing
 * file.
 */
using System.Text.RegularExpressions;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

internal static class LanguageHandlerShared
{
    /// <summary>
    /// Keeps only methods, functions and constructors that carry both lines, sorted by start line
    /// so Ordinal matches file order.
    /// </summary>
    public static IReadOnlyList<MethodDescriptor> BuildFallbackRanges(
        LanguageDocument document,
        IReadOnlyList<CodeContextMember> members)
    {
        // Ordinal is the 0-based position among the kept members, not among all input members.
        // OrderBy is stable, so members with the same start line keep their input order.
        // ParameterCount is read from the untrimmed signature and is -1 when there is none.
        return members
            .Where(member => member.StartLine.HasValue && member.EndLine.HasValue)
            .Where(member =>
                string.Equals(member.Kind, "method", StringComparison.OrdinalIgnoreCase)
                || string.Equals(member.Kind, "function", StringComparison.OrdinalIgnoreCase)
                || string.Equals(member.Kind, "constructor", StringComparison.OrdinalIgnoreCase))
            .OrderBy(member => member.StartLine)
            .Select((member, index) => new MethodDescriptor(
                Name: member.Name,
                Kind: NormalizeMemberKind(member.Kind),
                Signature: string.IsNullOrWhiteSpace(member.Signature)
                    ? member.Name.Trim()
                    : member.Signature.Trim(),
                ContainerName: string.IsNullOrWhiteSpace(member.ContainerName) ? null : member.ContainerName.Trim(),
                ReturnType: null,
                ParameterCount: ParseParameterCount(member.Signature),
                StartLine: member.StartLine!.Value,
                EndLine: member.EndLine!.Value,
                Ordinal: index,
                string.Empty))
            .ToArray();
    }

    public static IReadOnlyList<SymbolDescriptor> ExtractFallbackSymbols(
        IReadOnlyList<CodeContextMember> members)
    {
        return members
            .Where(member => member.StartLine.HasValue && member.EndLine.HasValue)
            .Where(member => !string.IsNullOrWhiteSpace(member.Name))
            .OrderBy(member => member.StartLine)
            .Select((member, index) => new SymbolDescriptor(
                SymbolId: $"{NormalizeSymbolKind(member.Kind)}:{member.Name}:{member.StartLine}",
                Name: member.Name.Trim(),
                Kind: NormalizeSymbolKind(member.Kind),
                Signature: string.IsNullOrWhiteSpace(member.Signature)
                    ? member.Name.Trim()
                    : member.Signature.Trim(),
                ContainerName: string.IsNullOrWhiteSpace(member.ContainerName) ? null : member.ContainerName.Trim(),
                ParameterCount: ParseParameterCount(member.Signature),
                StartLine: member.StartLine!.Value,
                EndLine: member.EndLine!.Value,
                Ordinal: index))
            .ToArray();
    }

    public static UsageLanguageSearchResult RegexResolveReferences(
        UsageLanguageSearchContext context)
    {
        var symbol = context.Query.Symbol?.Trim() ?? string.Empty;
        // A blank or missing symbol yields an empty result with an empty symbol name instead of
        // matching every line.
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return new UsageLanguageSearchResult(string.Empty, Array.Empty<SymbolUsageEntry>());
        }

        // A zero or negative limit means the default of 120, and any value is clamped into 1..400,
        // so 1000 becomes 400.
        var maxUsages = Math.Clamp(context.Query.MaxUsages <= 0 ? 120 : context.Query.MaxUsages, 1, 400);
        // Regex.Escape makes characters such as dots in the symbol match literally. The \b anchors
        // and IgnoreCase give whole-word matches regardless of case, so "order" also matches
        // "Order" but not "Orders".
        var pattern = new Regex(
            "\\b" + Regex.Escape(symbol) + "\\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var usages = new List<SymbolUsageEntry>(capacity: Math.Min(maxUsages, 128));
        // Files are visited in case-insensitive path order so results are repeatable and, when the
        // cap is hit, the files later in that order are the ones left out.
        foreach (var (path, content) in context.FilesByPath.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase))
        {
            var lines = SplitLines(content);
            for (var i = 0; i < lines.Count; i += 1)
            {
                // Each line is recorded at most once, however many times the symbol occurs on it.
                if (!pattern.IsMatch(lines[i]))
                {
                    continue;
                }

                // One entry covers a single 1-based line, so StartLine and EndLine are equal.
                usages.Add(new SymbolUsageEntry
                {
                    FilePath = NormalizePath(path),
                    SymbolName = symbol,
                    UsageType = InferUsageType(lines[i]),
                    StartLine = i + 1,
                    EndLine = i + 1
                });

                if (usages.Count >= maxUsages)
                {
                    break;
                }
            }

            // Both loops stop once the cap is reached; this second check ends the file loop after
            // the inner break.
            if (usages.Count >= maxUsages)
            {
                break;
            }
        }

        return new UsageLanguageSearchResult(symbol, usages);
    }

    public static DependencyLanguageAnalysis RegexDependencyAnalysis(
        DependencyLanguageAnalysisContext context,
        Func<string, string, DependencyFileRole> inferRole,
        Regex? importPattern,
        Regex? inheritancePattern)
    {
        if (context.FilesByPath.Count == 0)
        {
            return DependencyLanguageAnalysis.Empty;
        }

        var roles = new Dictionary<string, DependencyFileRole>(StringComparer.OrdinalIgnoreCase);
        var edges = new Dictionary<string, DependencyEdge>(StringComparer.Ordinal);
        // Owners are collected over every file before any reference is resolved, so a reference
        // can point to a file that appears later in the dictionary.
        var symbolOwners = BuildSymbolOwnerLookup(context.FilesByPath);

        foreach (var (path, content) in context.FilesByPath)
        {
            var normalizedPath = NormalizePath(path);
            var safeContent = content ?? string.Empty;
            // Roles are keyed by normalized path, so two input paths that differ only by case or
            // slash style share one role entry and the later one wins.
            roles[normalizedPath] = inferRole(normalizedPath, safeContent);

            if (importPattern is not null)
            {
                foreach (var reference in ExtractImportTokens(importPattern, safeContent))
                {
                    AddReferenceEdge(normalizedPath, reference, "references import", DependencyReasonKind.SymbolReference);
                }
            }

            if (inheritancePattern is not null)
            {
                // The inheritance pattern is read through the named groups "base" and "impl"; a
                // group the pattern does not define gives an empty value and adds no edge.
                foreach (Match match in inheritancePattern.Matches(safeContent))
                {
                    var baseReference = match.Groups["base"].Value.Trim();
                    if (!string.IsNullOrWhiteSpace(baseReference))
                    {
                        AddReferenceEdge(normalizedPath, baseReference, "inherits from", DependencyReasonKind.Inheritance);
                    }

                    // The impl group may hold a comma-separated list such as "IFoo, IBar", and
                    // each entry becomes its own interface edge.
                    var impl = match.Groups["impl"].Value
                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    foreach (var reference in impl)
                    {
                        if (string.IsNullOrWhiteSpace(reference))
                        {
                            continue;
                        }

                        AddReferenceEdge(normalizedPath, reference, "implements interface", DependencyReasonKind.InterfaceImplementation);
                    }
                }
            }
        }

        // Edges are sorted by defining file, then dependent file, then reason, so output order
        // does not depend on dictionary iteration.
        return new DependencyLanguageAnalysis(
            edges.Values.OrderBy(edge => edge.DefinitionFile, StringComparer.OrdinalIgnoreCase)
                .ThenBy(edge => edge.DependentFile, StringComparer.OrdinalIgnoreCase)
                .ThenBy(edge => edge.Reason, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            roles);

        // Adds an edge from every file that declares the referenced name to the referencing file,
        // writing into the edges dictionary of the enclosing method.
        void AddReferenceEdge(
            string dependentPath,
            string rawToken,
            string reasonPrefix,
            DependencyReasonKind reasonKind)
        {
            var normalizedToken = NormalizeReferenceToken(rawToken);
            if (string.IsNullOrWhiteSpace(normalizedToken))
            {
                return;
            }

            // Only names that some file in the set declares produce edges; references to outside
            // types are dropped.
            if (!symbolOwners.TryGetValue(normalizedToken, out var ownerPaths))
            {
                return;
            }

            foreach (var ownerPath in ownerPaths)
            {
                // A file that both declares and references a name gets no edge to itself.
                if (string.Equals(ownerPath, dependentPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var reason = $"{reasonPrefix} {normalizedToken}";
                // Keying by owner, dependent, kind and reason collapses repeated references, so
                // importing the same name twice yields one edge such as "references import Order".
                var dedupeKey = $"{ownerPath}|{dependentPath}|{reasonKind}|{reason}";
                edges[dedupeKey] = new DependencyEdge(ownerPath, dependentPath, reasonKind, reason);
            }
        }
    }

    /// <summary>
    /// Checks a 1-based inclusive line range against the content and, when asked, checks that its
    /// braces never close more than they opened.
    /// </summary>
    public static SyntaxBoundaryValidationResult BasicBoundaryValidation(
        string content,
        int startLine,
        int endLine,
        bool checkBraces)
    {
        if (startLine <= 0 || endLine < startLine)
        {
            return new SyntaxBoundaryValidationResult(false, "Invalid line boundary range.");
        }

        var lines = SplitLines(content);
        if (lines.Count == 0)
        {
            return new SyntaxBoundaryValidationResult(false, "Content is empty.");
        }

        if (startLine > lines.Count || endLine > lines.Count)
        {
            return new SyntaxBoundaryValidationResult(false, "Line boundary exceeds content length.");
        }

        if (checkBraces)
        {
            var depth = 0;
            // Braces are counted as plain characters, including those inside strings or comments.
            // Only a closing brace that drops depth below zero fails, so "}{" fails at its first
            // character while unclosed openings pass.
            var segment = string.Join("\n", lines.Skip(startLine - 1).Take(endLine - startLine + 1));
            foreach (var ch in segment)
            {
                if (ch == '{')
                {
                    depth += 1;
                    continue;
                }

                if (ch != '}')
                {
                    continue;
                }

                depth -= 1;
                if (depth < 0)
                {
                    return new SyntaxBoundaryValidationResult(false, "Boundary appears to close outside scope.");
                }
            }
        }

        return new SyntaxBoundaryValidationResult(true, null);
    }

    public static string NormalizePath(string path)
    {
        // A whitespace-only path becomes empty; otherwise "\\src\\A.cs " becomes "src/A.cs".
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Trim().Replace('\\', '/').TrimStart('/');
    }

    public static int ToLine(string content, int index, int baseLine)
    {
        // baseLine is the line of index 0, and the result adds the newlines before index. For
        // "a\nb\nc" with index 4 and baseLine 1 that is 1 + 2 = 3. The index is clamped, so
        // out-of-range values give the first or last line.
        return baseLine + content[..Math.Clamp(index, 0, content.Length)].Count(ch => ch == '\n');
    }

    public static string ExtractLineAt(string content, int lineNumber, int baseLine)
    {
        var lines = SplitLines(content);
        // Converts an absolute line back to a list index; anything outside the content yields an
        // empty string.
        var relative = lineNumber - baseLine;
        if (relative < 0 || relative >= lines.Count)
        {
            return string.Empty;
        }

        return lines[relative];
    }

    /// <summary>
    /// Scans forward from blockStartIndex to the first '{' and returns the line of the '}' that
    /// brings the depth back to zero. For "void F() {\n  x();\n}" from index 0 with baseLine 10 the
    /// result is 12. Without a balanced block it returns the start line.
    /// </summary>
    public static int InferBlockEndLine(string content, int blockStartIndex, int baseLine)
    {
        var start = Math.Clamp(blockStartIndex, 0, content.Length);
        var depth = 0;
        var foundOpening = false;
        for (var index = start; index < content.Length; index += 1)
        {
            var ch = content[index];
            if (ch == '{')
            {
                depth += 1;
                foundOpening = true;
                continue;
            }

            if (ch != '}')
            {
                continue;
            }

            depth -= 1;
            if (!foundOpening || depth > 0)
            {
                continue;
            }

            return ToLine(content, index, baseLine);
        }

        return ToLine(content, start, baseLine);
    }

    /// <summary>
    /// Python blocks end by indentation: later non-blank lines indented deeper than the start line
    /// extend the block, and the first line at the same or lower indent ends it.
    /// </summary>
    public static int InferPythonBlockEndLine(string content, int startLine, int baseLine)
    {
        var lines = SplitLines(content);
        // The start line is clamped into the list so a line past the end maps to the last line.
        var startIndex = Math.Clamp(startLine - baseLine, 0, Math.Max(0, lines.Count - 1));
        var baseIndent = GetIndent(lines[startIndex]);
        var endIndex = startIndex;

        for (var index = startIndex + 1; index < lines.Count; index += 1)
        {
            var current = lines[index];
            if (string.IsNullOrWhiteSpace(current))
            {
                continue;
            }

            var indent = GetIndent(current);
            if (indent <= baseIndent)
            {
                break;
            }

            endIndex = index;
        }

        return baseLine + endIndex;
    }

    public static int ParseParameterCount(string? signature)
    {
        if (string.IsNullOrWhiteSpace(signature))
        {
            return -1;
        }

        var open = signature.IndexOf('(');
        // The first '(' and the last ')' bound the list, so nested parentheses inside it stay part
        // of the parameters.
        var close = signature.LastIndexOf(')');
        if (open < 0 || close <= open)
        {
            return -1;
        }

        var parameters = signature[(open + 1)..close].Trim();
        if (string.IsNullOrWhiteSpace(parameters))
        {
            return 0;
        }

        var genericDepth = 0;
        var commaCount = 1;
        foreach (var ch in parameters)
        {
            switch (ch)
            {
                case '(' or '<' or '[' or '{':
                    genericDepth += 1;
                    break;
                case ')' or '>' or ']' or '}':
                    // Depth never drops below zero, so a stray closing bracket cannot hide later
                    // top-level commas.
                    genericDepth = Math.Max(0, genericDepth - 1);
                    break;
                case ',':
                    if (genericDepth == 0)
                    {
                        commaCount += 1;
                    }
                    break;
            }
        }

        return commaCount;
    }

    /// <summary>
    /// Any kind other than constructor or method, including blank, maps to "function", matching the
    /// three kinds BuildFallbackRanges accepts.
    /// </summary>
    public static string NormalizeMemberKind(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind))
        {
            return "function";
        }

        return kind.Trim().ToLowerInvariant() switch
        {
            "constructor" => "constructor",
            "method" => "method",
            "function" => "function",
            _ => "function"
        };
    }

    /// <summary>
    /// Unknown or blank kinds map to the catch-all "symbol", which also becomes the prefix of the
    /// SymbolId.
    /// </summary>
    public static string NormalizeSymbolKind(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind))
        {
            return "symbol";
        }

        return kind.Trim().ToLowerInvariant() switch
        {
            "method" => "method",
            "function" => "function",
            "constructor" => "constructor",
            "class" => "class",
            "interface" => "interface",
            "struct" => "struct",
            "record" => "record",
            "enum" => "enum",
            _ => "symbol"
        };
    }

    /// <summary>
    /// Expects forward-slash paths such as NormalizePath produces, since the directory checks look
    /// for "/tests/" and ".tests/". Every check ignores case.
    /// </summary>
    public static DependencyFileRole InferTestRole(string path)
    {
        var isTestFile = path.Contains("/tests/", StringComparison.OrdinalIgnoreCase)
                         || path.Contains(".tests/", StringComparison.OrdinalIgnoreCase)
                         || path.EndsWith("Tests.cs", StringComparison.OrdinalIgnoreCase)
                         || path.EndsWith("_test.ts", StringComparison.OrdinalIgnoreCase)
                         || path.EndsWith(".spec.ts", StringComparison.OrdinalIgnoreCase)
                         || path.EndsWith("_test.py", StringComparison.OrdinalIgnoreCase)
                         || path.EndsWith("test.py", StringComparison.OrdinalIgnoreCase);
        return isTestFile ? DependencyFileRole.Test : DependencyFileRole.None;
    }

    /// <summary>
    /// Maps each declared name to the set of normalized paths that declare it, case-insensitively,
    /// so a name declared in several files resolves to all of them.
    /// </summary>
    private static Dictionary<string, HashSet<string>> BuildSymbolOwnerLookup(
        IReadOnlyDictionary<string, string> filesByPath)
    {
        var owners = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, content) in filesByPath)
        {
            var tokens = Regex.Matches(
                    content ?? string.Empty,
                    "\\b(?:class|interface|struct|record|enum|trait|type|def|function|const|let|var)\\s+([A-Za-z_][A-Za-z0-9_]*)\\b",
                    RegexOptions.CultureInvariant)
                .Select(match => match.Groups[1].Value)
                .Where(token => token.Length > 2 && char.IsUpper(token[0]))
                .Take(400)
                .Distinct(StringComparer.OrdinalIgnoreCase);

            foreach (var token in tokens)
            {
                if (!owners.TryGetValue(token, out var paths))
                {
                    paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    owners[token] = paths;
                }

                paths.Add(NormalizePath(path));
            }
        }

        return owners;
    }

    /// <summary>
    /// Takes the first non-blank of the groups "path", "path2", "path3", "name" and "from", so one
    /// import pattern can cover several statement shapes.
    /// </summary>
    private static IEnumerable<string> ExtractImportTokens(Regex importPattern, string content)
    {
        foreach (Match match in importPattern.Matches(content ?? string.Empty))
        {
            var value = match.Groups["path"].Value;
            if (string.IsNullOrWhiteSpace(value))
            {
                value = match.Groups["path2"].Value;
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                value = match.Groups["path3"].Value;
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                value = match.Groups["name"].Value;
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                value = match.Groups["from"].Value;
            }

            // A captured list is split on commas, spaces and tabs, so a capture like "{ A, B }"
            // yields several tokens. Leftover braces are removed later by NormalizeReferenceToken.
            foreach (var token in value.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                yield return token;
            }
        }
    }

    /// <summary>
    /// Reduces a reference to its last path segment and then its last dotted part, and strips any
    /// character outside letters, digits and underscore. For example, "GarneTo\\Models\\Order" and
    /// "Acme.Models.Order" both become "Order".
    /// </summary>
    private static string NormalizeReferenceToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Trim();
        normalized = normalized.Replace("\\", "/", StringComparison.Ordinal);

        var slash = normalized.LastIndexOf('/');
        // A trailing slash is left in place so the token is not cut to an empty string.
        if (slash >= 0 && slash < normalized.Length - 1)
        {
            normalized = normalized[(slash + 1)..];
        }

        var dot = normalized.LastIndexOf('.');
        // A dot at position 0 is not treated as a separator; ".Foo" keeps its text and the regex
        // removes the dot.
        if (dot > 0)
        {
            normalized = normalized[(dot + 1)..];
        }

        return Regex.Replace(normalized, "[^A-Za-z0-9_]+", string.Empty);
    }

    /// <summary>
    /// Checks run in a fixed order, so "var x = new Foo()" is a method_call because the parentheses
    /// are seen before "new ".
    /// </summary>
    private static string InferUsageType(string line)
    {
        if (line.Contains("(", StringComparison.Ordinal) && line.Contains(")", StringComparison.Ordinal))
        {
            return "method_call";
        }

        if (line.Contains("new ", StringComparison.OrdinalIgnoreCase))
        {
            return "type_reference";
        }

        if (line.Contains("import ", StringComparison.OrdinalIgnoreCase)
            || line.Contains("using ", StringComparison.OrdinalIgnoreCase))
        {
            return "import_reference";
        }

        return "symbol_reference";
    }

    /// <summary>
    /// Counts leading spaces as 1 and tabs as 4 and stops at the first other character, so mixed
    /// indentation compares by this width.
    /// </summary>
    private static int GetIndent(string value)
    {
        var width = 0;
        foreach (var ch in value)
        {
            if (ch == ' ')
            {
                width += 1;
                continue;
            }

            if (ch != '\t')
            {
                break;
            }

            width += 4;
        }

        return width;
    }

    private static List<string> SplitLines(string content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return new List<string>();
        }

        // Only CRLF pairs are converted; a lone '\r' stays inside its line.
        var normalized = content.Replace("\r\n", "\n", StringComparison.Ordinal);

        // Ignore a single trailing newline so inclusive-end line counts stay stable.
        if (normalized.EndsWith('\n'))
        {
            normalized = normalized[..^1];
        }

        // Content of just "\n" leaves nothing after the trailing newline is dropped, so it yields
        // no lines rather than one empty line.
        return normalized.Length == 0
            ? new List<string>()
            : normalized.Split('\n').ToList();
    }
}
