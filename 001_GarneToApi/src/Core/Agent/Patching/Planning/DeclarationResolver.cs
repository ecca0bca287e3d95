using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Patching.Planning;

/// <summary>
/// Resolves a named declaration to the line range of the block it opens. Pure and
/// deterministic — the range is real only when the file has exactly one declaration of
/// the name and its braces actually balance to a close. Anything else resolves to null.
/// </summary>
public static class DeclarationResolver
{
    /// <summary>
    /// Membership is by file extension, compared case-insensitively, so ".CS" counts; a path with
    /// no extension is never supported.
    /// </summary>
    private static readonly HashSet<string> BraceLanguages = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ts", ".tsx", ".js", ".jsx", ".mjs", ".cjs", ".cs", ".java", ".go", ".cpp", ".cc", ".c", ".h", ".hpp"
    };

    /// <summary>Preview window for the execution context.</summary>
    public const int DefaultMaxDeclarationLines = 160;

    // A member name, optional generic arguments, then a parenthesis, a brace, or an arrow.
    private const string MemberNamePattern = @"\b([A-Za-z_][A-Za-z0-9_]*)\s*(?:<[^<>()]*>)?\s*(?:\(|\{|=>)";


    /// <summary>True when the path is a brace-declaration language this resolver understands.</summary>
    public static bool SupportsFile(string path)
    {
        return BraceLanguages.Contains(Path.GetExtension(path ?? string.Empty));
    }

    /// <summary>
    /// Range of the single brace declaration that declares <paramref name="symbol"/> —
    /// <c>const name = {</c>, <c>function name(...) {</c>. Null unless the file has exactly
    /// one such declaration and its block can be closed.
    /// </summary>
    public static DeclarationRange? Resolve(string relativePath, string content, string symbol)
    {
        if (!SupportsFile(relativePath) || string.IsNullOrWhiteSpace(content) || string.IsNullOrWhiteSpace(symbol))
        {
            return null;
        }

        // CRLF is normalised first so a stray '\r' never trails a line and breaks the ";" end
        // check or trimming.
        var lines = content.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var declarationLines = FindDeclarationLines(
            lines,
            symbol,
            UsesMemberDeclarations(relativePath));

        // Zero or several matches (overloads, redeclarations) are ambiguous, so no range is
        // guessed.
        if (declarationLines.Count != 1)
        {
            return null;
        }

        var startIndex = declarationLines[0];
        var endIndex = FindBlockEnd(lines, startIndex);
        if (endIndex < 0)
        {
            return null;
        }

        // Internal indexes are 0-based; ranges are 1-based, so a block on indexes 4..9 is reported
        // as lines 5..10.
        return new DeclarationRange(relativePath, startIndex + 1, endIndex + 1);
    }

    /// <summary>
    /// Every 1-based declaration line of <paramref name="symbol"/> in one file, found the
    /// same way as in <see cref="Resolve"/>.
    /// </summary>
    public static IReadOnlyList<int> DeclarationLines(
        string relativePath, string content, string symbol)
    {
        if (!SupportsFile(relativePath) || string.IsNullOrWhiteSpace(content) ||
            string.IsNullOrWhiteSpace(symbol))
        {
            return [];
        }

        var lines = content.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        return FindDeclarationLines(lines, symbol, UsesMemberDeclarations(relativePath))
            .Select(line => line + 1)
            .ToArray();
    }

    /// <summary>
    /// The single declaration range for <paramref name="symbol"/> across all supplied files,
    /// or null when zero or several files declare it.
    /// </summary>
    public static DeclarationRange? ResolveAcrossFiles(
        IEnumerable<KeyValuePair<string, string>> filesByRelativePath,
        string symbol)
    {
        var resolved = new List<DeclarationRange>();
        foreach (var (relativePath, content) in filesByRelativePath)
        {
            var range = Resolve(relativePath, content, symbol);
            if (range is not null)
            {
                resolved.Add(range);
            }
        }

        // Each file contributes at most one range, so two files declaring the symbol also give
        // null.
        return resolved.Count == 1 ? resolved[0] : null;
    }

    /// <summary>
    /// True when the declaration header declares data rather than a type or a callable:
    /// no type keyword and no parenthesis.
    /// </summary>
    public static bool IsDataDeclaration(string firstLine)
    {
        var line = firstLine ?? string.Empty;
        // Type keywords are checked first, so "record Point(int X)" is a type, not data, despite
        // its parenthesis.
        if (Regex.IsMatch(line, @"\b(class|interface|enum|struct|record|namespace)\b", RegexOptions.CultureInvariant))
        {
            return false;
        }

        return !line.Contains('(', StringComparison.Ordinal);
    }

    /// <summary>
    /// Text of the resolved range, cut line-safe at <paramref name="maxLines"/> with an
    /// explicit truncation marker that names the real range.
    /// </summary>
    public static string? ResolveText(string relativePath, string content, string symbol, int maxLines = DefaultMaxDeclarationLines)
    {
        var range = Resolve(relativePath, content, symbol);
        return range is null ? null : TextOf(content, range, maxLines);
    }

    /// <summary>
    /// Innermost declaration range enclosing the 1-based <paramref name="line"/>.
    /// Null when the line sits outside any declaration block.
    /// </summary>
    public static EnclosingDeclaration? EnclosingAt(string relativePath, string content, int line)
    {
        // Line numbers are 1-based; zero or negative lines never fall inside a block.
        if (!SupportsFile(relativePath) || string.IsNullOrWhiteSpace(content) || line is < 1)
        {
            return null;
        }

        var lines = content.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        EnclosingDeclaration? enclosing = null;
        for (var index = 0; index < lines.Length; index++)
        {
            var name = DeclaredNameOn(
                lines[index],
                UsesMemberDeclarations(relativePath));
            // A declared name without a block (a field, an interface member ending in ";") cannot
            // enclose anything.
            if (name is null || !OpensBlock(lines, index))
            {
                continue;
            }

            var end = FindBlockEnd(lines, index);
            if (end < 0)
            {
                continue;
            }

            var startLine = index + 1;
            var endLine = end + 1;
            if (line < startLine || line > endLine)
            {
                continue;
            }

            // Ties go to the later start, and a later start inside an earlier range is nested
            // deeper, so the innermost block wins.
            if (enclosing is null || startLine >= enclosing.Range.StartLine)
            {
                enclosing = new EnclosingDeclaration(name, new DeclarationRange(relativePath, startLine, endLine));
            }
        }

        return enclosing;
    }

    /// <summary>
    /// True when the declaration opens a block: a brace that stays open on the header
    /// lines (the header continues while parentheses are unbalanced), or, failing that,
    /// a first non-blank line after the header that starts with "{".
    /// </summary>
    private static bool OpensBlock(string[] lines, int index)
    {
        var callDepth = 0;
        var header = index;
        for (var scan = index; scan < lines.Length; scan++)
        {
            // Brace depth resets per line, so only a brace left open on that line opens the block;
            // "{ }" on one line does not.
            var braceDepth = 0;
            for (var column = 0; column < lines[scan].Length; column++)
            {
                if (IsInsideStringOrComment(lines[scan], column))
                {
                    continue;
                }

                switch (lines[scan][column])
                {
                    case '{':
                        braceDepth++;
                        break;
                    case '}':
                        braceDepth--;
                        break;
                    case '(':
                        callDepth++;
                        break;
                    case ')':
                        callDepth--;
                        break;
                }
            }

            if (braceDepth > 0)
            {
                return true;
            }

            header = scan;
            // Parentheses carry across lines, so a parameter list split over several lines keeps
            // the header going.
            if (callDepth <= 0)
            {
                break;
            }
        }

        // The header is complete; the block may still open on the next non-blank line.
        for (var scan = header + 1; scan < lines.Length; scan++)
        {
            var text = lines[scan].Trim();
            if (text.Length == 0)
            {
                continue;
            }

            // Only the first non-blank line after the header counts, for brace-on-next-line
            // styles.
            return text.StartsWith("{", StringComparison.Ordinal);
        }

        return false;
    }

    private static string TextOf(string content, DeclarationRange range, int maxLines)
    {
        var lines = content.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var startIndex = range.StartLine - 1;
        if (startIndex < 0 || startIndex >= lines.Length)
        {
            return string.Empty;
        }

        // Clamped to the file's real length so a stale range past the end cannot over-read.
        var available = Math.Min(range.LineCount, lines.Length - startIndex);
        // At least one line is always returned, even when maxLines is zero or negative.
        var take = Math.Min(available, Math.Max(1, maxLines));
        var text = string.Join("\n", lines.Skip(startIndex).Take(take));
        return take >= available
            ? text
            : text + $"\n… truncated: {available - take} more line(s), to {range.EndLine}.";
    }

    private static string? DeclaredNameOn(string line, bool memberLanguage)
    {
        // Import and re-export lines mention names without declaring them.
        if (Regex.IsMatch(line, @"^\s*(import|export\s+\{|export\s+\*|from)\b", RegexOptions.CultureInvariant))
        {
            return null;
        }

        // Keyword declarations; a const/let/var inside an open parenthesis is a binding in a call.
        var declaration = Regex.Match(
            line,
            @"\b(function|class|interface|type|enum|struct|record|const|let|var)\s+([A-Za-z_$][A-Za-z0-9_$]*)\b",
            RegexOptions.CultureInvariant);
        if (declaration.Success)
        {
            var keyword = declaration.Groups[1].Value;
            var valueDeclaration = keyword is "const" or "let" or "var";
            // Stops "foo(const x of items)" style bindings from being read as declarations.
            if (valueDeclaration && IsInsideOpenParenthesis(line, declaration.Index))
            {
                return null;
            }

            return declaration.Groups[2].Value;
        }

        // Member/method declarations, only for member languages.
        if (!memberLanguage || IsCommentLine(line))
        {
            return null;
        }

        var member = Regex.Match(line, MemberNamePattern, RegexOptions.CultureInvariant);
        if (!member.Success || !IsMemberDeclaration(line, member.Groups[1].Index))
        {
            return null;
        }

        return member.Groups[1].Value;
    }

    /// <summary>
    /// True when the column sits inside an unclosed "(" — bindings inside a call are not declarations.
    /// </summary>
    private static bool IsInsideOpenParenthesis(string line, int index)
    {
        var depth = 0;
        for (var column = 0; column < index; column++)
        {
            // Counts every parenthesis, including ones inside strings on the line.
            depth += line[column] switch { '(' => 1, ')' => -1, _ => 0 };
        }

        return depth > 0;
    }

    private static bool UsesMemberDeclarations(string path)
    {
        var extension = Path.GetExtension(path ?? string.Empty);
        // Only C# and Java get member-style detection; other brace languages need a declaring
        // keyword.
        return extension is ".cs" or ".java";
    }

    /// <summary>A whole-line comment opens no declaration scope ("* return {").</summary>

    private static bool IsCommentLine(string line)
    {
        var trimmed = line.TrimStart();
        return trimmed.StartsWith("//", StringComparison.Ordinal)
            || trimmed.StartsWith("*", StringComparison.Ordinal)
            || trimmed.StartsWith("/*", StringComparison.Ordinal);
    }

    /// <summary>
    /// True when a name match is a member declaration: the text before the name is not
    /// empty, ends in a letter, digit, '>', '?', ']' or '_', holds no '=', and does not
    /// start with a statement keyword.
    /// </summary>
    private static bool IsMemberDeclaration(string line, int nameIndex)
    {
        var before = line[..nameIndex];
        var trimmedBefore = before.TrimEnd();
        // A name at the start of a line is a call or statement, since a member needs a type or
        // modifier before it.
        if (trimmedBefore.Length == 0)
        {
            return false;
        }

        var last = trimmedBefore[^1];
        if (!char.IsLetterOrDigit(last) && last is not '>' and not '?' and not ']' and not '_')
        {
            return false;
        }

        // Any '=' before the name means an assignment or initializer, such as "var x = Foo(".
        if (before.Contains('=', StringComparison.Ordinal))
        {
            return false;
        }

        return !Regex.IsMatch(
            before,
            @"^\s*(return|await|throw|if|while|for|foreach|switch|using|new|yield|else|lock|catch|case|do)\b",
            RegexOptions.CultureInvariant);
    }

    private static List<int> FindDeclarationLines(string[] lines, string symbol, bool memberLanguage)
    {
        var escaped = Regex.Escape(symbol);
        var callOrArrow = new Regex(
            $@"\b{escaped}\s*(?:<[^<>()]*>)?\s*(?:\(|\{{|=>)",
            RegexOptions.CultureInvariant);
        var declared = new Regex(
            $@"\b(?:function|class|interface|type|enum|struct|record|const|let|var)\s+{escaped}\b",
            RegexOptions.CultureInvariant);

        var matchingLines = new List<int>();
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            // Cheap ordinal substring check before running regexes; a symbol absent from the line
            // can never match.
            if (!line.Contains(symbol, StringComparison.Ordinal) ||
                Regex.IsMatch(line, @"^\s*(import|export\s+\{|export\s+\*|from)\b", RegexOptions.CultureInvariant))
            {
                continue;
            }

            // Keyword matches need no further checks; member-style matches must pass
            // IsMemberDeclaration.
            if (!declared.IsMatch(line))
            {
                // Line-anchored only: "return frame => {" is a call site, never a declaration.
                var memberSite = memberLanguage && !IsCommentLine(line)
                    ? callOrArrow.Match(line)
                    : Match.Empty;
                if (!memberSite.Success || !IsMemberDeclaration(line, memberSite.Index))
                {
                    continue;
                }
            }

            matchingLines.Add(index);
        }

        return matchingLines;
    }

    /// <summary>
    /// From the declaration line, walk forward counting braces to the line where depth
    /// returns to zero. Braces inside strings and after a same-line // are ignored. A line
    /// ending in ";" before any brace opened ends a one-line declaration. -1 when no end is found.
    /// </summary>
    private static int FindBlockEnd(string[] lines, int startLine)
    {
        var depth = 0;
        var opened = false;
        for (var index = startLine; index < lines.Length; index++)
        {
            for (var column = 0; column < lines[index].Length; column++)
            {
                if (IsInsideStringOrComment(lines[index], column))
                {
                    continue;
                }

                var ch = lines[index][column];
                if (ch == '{')
                {
                    depth++;
                    opened = true;
                }
                else if (ch == '}')
                {
                    depth--;
                }
            }

            if (opened && depth == 0)
            {
                return index;
            }

            // Only before any brace: "int Count;" ends at once, but ";" inside an opened body does
            // not.
            if (!opened && lines[index].TrimEnd().EndsWith(";", StringComparison.Ordinal))
            {
                // A statement that ends before any brace opens is a one-line declaration.
                return index;
            }
        }

        // Unbalanced braces reach the end of the file and yield -1, which callers turn into null.
        return -1;
    }

    private static bool IsInsideStringOrComment(string line, int index)
    {
        // State is per line only, so multi-line strings and block comments are not tracked.
        var inSingle = false;
        var inDouble = false;
        var inTemplate = false;
        for (var column = 0; column < index && column < line.Length; column++)
        {
            var ch = line[column];
            // An escaped quote — "\"latest-run\":" — closes nothing and opens nothing.
            if (column > 0 && line[column - 1] == '\\')
            {
                continue;
            }

            if (ch == '\'' && !inDouble && !inTemplate)
            {
                inSingle = !inSingle;
            }
            else if (ch == '"' && !inSingle && !inTemplate)
            {
                inDouble = !inDouble;
            }
            else if (ch == '`' && !inSingle && !inDouble)
            {
                inTemplate = !inTemplate;
            }
            else if (ch == '/' && column + 1 < line.Length && line[column + 1] == '/'
                     && !inSingle && !inDouble && !inTemplate)
            {
                return true;
            }
        }

        // True when the column falls inside an unclosed quote or after a same-line "//".
        return inSingle || inDouble || inTemplate;
    }

    public sealed record DeclarationRange(string RelativePath, int StartLine, int EndLine)
    {
        /// <summary>
        /// Inclusive count: lines 5..10 are six lines.
        /// </summary>
        public int LineCount => EndLine - StartLine + 1;
    }

    public sealed record EnclosingDeclaration(string Symbol, DeclarationRange Range);
}
