/*
 * Finds whole-word mentions of a symbol across a workspace's source files, line by line, and tags
 * each line as an import or a usage by matching the line's start. The files come either from a
 * caller's list or from a depth-first walk that skips tool and build folders, and the declaring
 * file is left out. Three helpers work on single lines or snippets: one tells assignments from
 * reads, one rewrites a braced import without the symbol, and one finds JSX elements that render
 * it.
 */
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Patching.Planning;

/// <summary>
/// Finds the lines outside a symbol's declaring file that name it, as whole words: the imports
/// that bring it in and the other lines that use it. Deterministic and text-based, so it works
/// the same for every language the workspace holds.
/// </summary>
public static class SymbolReferenceFinder
{
    public enum ReferenceKind
    {
        Import,
        Usage
    }

    public sealed record SymbolReference(string RelativePath, int Line, ReferenceKind Kind, string Text);

    /// <summary>
    /// Path.GetExtension keeps the dot, and the set ignores case, so ".CS" matches as well.
    /// </summary>
    private static readonly HashSet<string> SourceExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ts", ".tsx", ".js", ".jsx", ".mjs", ".cjs", ".vue", ".svelte", ".cs", ".java", ".kt", ".go",
        ".py", ".rb", ".php", ".rs", ".swift", ".c", ".h", ".cpp", ".cc", ".hpp"
    };

    private static readonly HashSet<string> SkippedDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".garneto", "node_modules", "bin", "obj", "dist", "build", "out", ".next", "coverage", ".vs", ".idea"
    };

    /// <summary>
    /// Matches from the line start: ES imports, re-exports with braces or a star, C# using
    /// directives, Python from-imports and CommonJS require assignments. A matching line that names
    /// the symbol is tagged Import.
    /// </summary>
    private static readonly Regex ImportLine = new(
        @"^\s*(?:import\b|export\s+(?:\{[^}]*\}|\*)\s+from\b|using\s+(?:static\s+)?[\w.]+\s*;|from\s+[\w.]+\s+import\b|(?:const|let|var)\s+[^=]+=\s*require\s*\()",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Every reference to <paramref name="symbol"/> in the workspace's source files, skipping the
    /// declaring file. <paramref name="candidateFiles"/> narrows the search to those relative paths;
    /// <paramref name="reader"/> reads a file by absolute path (null for unreadable).
    /// </summary>
    public static IReadOnlyList<SymbolReference> Find(
        string workspaceRoot,
        string symbol,
        string? declaringPath,
        IEnumerable<string>? candidateFiles = null,
        Func<string, string?>? reader = null,
        int maxFiles = 2000)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(symbol) || !Directory.Exists(workspaceRoot))
        {
            return Array.Empty<SymbolReference>();
        }

        var read = reader ?? (path => File.Exists(path) ? File.ReadAllText(path) : null);
        // The lookarounds on [\w$] replace \b because $ belongs to identifiers: "count" matches in
        // "x = count + 1" but not in "accountId" or "$count".
        var word = new Regex(@"(?<![\w$])" + Regex.Escape(symbol.Trim()) + @"(?![\w$])", RegexOptions.CultureInvariant);
        var declaring = Normalize(declaringPath);
        // Caller paths are normalized so they compare with the normalized declaring path, and
        // blank entries are dropped; with no list the disk is walked.
        var files = candidateFiles?.Select(Normalize).Where(path => path.Length > 0)
            ?? EnumerateSourceFiles(workspaceRoot);

        var references = new List<SymbolReference>();
        // Take runs before the declaring-file skip, so that file uses up one of maxFiles; a
        // negative limit reads no files.
        foreach (var relativePath in files.Take(Math.Max(0, maxFiles)))
        {
            if (declaring.Length > 0 && string.Equals(relativePath, declaring, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string? content;
            try
            {
                // Paths are kept with forward slashes and only converted to the OS separator for
                // reading; IO and access errors skip the file.
                content = read(Path.Combine(workspaceRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            }
            catch (IOException)
            {
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            // The whole-file test comes first, so files that never mention the symbol are not
            // split into lines.
            if (string.IsNullOrEmpty(content) || !word.IsMatch(content))
            {
                continue;
            }

            // CRLF is folded first so the stored line text has no trailing \r; line numbers are
            // 1-based.
            var lines = content.Replace("\r\n", "\n").Split('\n');
            for (var index = 0; index < lines.Length; index++)
            {
                if (word.IsMatch(lines[index]))
                {
                    var kind = ImportLine.IsMatch(lines[index]) ? ReferenceKind.Import : ReferenceKind.Usage;
                    references.Add(new SymbolReference(relativePath, index + 1, kind, lines[index]));
                }
            }
        }

        return references;
    }

    /// <summary>
    /// True when <paramref name="text"/> assigns to <paramref name="symbol"/> (=, +=, ??= ...),
    /// not when it only compares or reads it.
    /// </summary>
    public static bool IsAssignmentTo(string? text, string symbol)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(symbol))
        {
            return false;
        }

        // "total += 1" matches through the optional operator, while "total == 1" fails because
        // (?![=>]) rejects the second "="; "total <= 1" and "total != 1" fail because a lone "<"
        // or "!" is not in the operator set.
        return Regex.IsMatch(
            text,
            @"(?<![\w$])" + Regex.Escape(symbol.Trim()) + @"\s*(?:\?\?|<<|>>|[-+*/%&|^])?=(?![=>])",
            RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// The import line with <paramref name="symbol"/> taken out of it, or null when nothing would
    /// be left for it to import.
    /// </summary>
    public static string? RewriteImportWithoutSymbol(string importText, string symbol)
    {
        var name = Regex.Escape(symbol.Trim());
        var braces = Regex.Match(importText, @"\{([^}]*)\}");
        var defaultImport = Regex.Match(importText, @"^\s*import\s+(?:type\s+)?([\w$]+)\s*(?:,|\s+from\b)");
        var defaultIsSymbol = defaultImport.Success && defaultImport.Groups[1].Value == symbol.Trim();

        // A line without a braced list always gives null.
        if (!braces.Success)
        {
            return null;
        }

        // Drops entries that are the symbol, alone, prefixed with "type" or aliased with "as":
        // removing B from "{ A, type B, B as C }" leaves "{ A }".
        var remaining = braces.Groups[1].Value
            .Split(',')
            .Select(part => part.Trim())
            .Where(part => part.Length > 0 && !Regex.IsMatch(part, @"^(?:type\s+)?" + name + @"(?:\s+as\s+[\w$]+)?$"))
            .ToArray();
        var keepsDefault = defaultImport.Success && !defaultIsSymbol;
        if (remaining.Length == 0 && !keepsDefault)
        {
            return null;
        }

        var rewritten = remaining.Length == 0
            ? importText.Remove(braces.Index, braces.Length)
            : importText.Remove(braces.Index, braces.Length).Insert(braces.Index, "{ " + string.Join(", ", remaining) + " }");
        if (remaining.Length == 0)
        {
            rewritten = Regex.Replace(rewritten, @",\s*(?=\s+from\b)", string.Empty);
        }

        if (defaultIsSymbol)
        {
            // Removes a default name equal to the symbol with its comma: "import Foo, { Bar } from
            // 'x'" becomes "import { Bar } from 'x'".
            rewritten = Regex.Replace(rewritten, @"^(\s*import\s+(?:type\s+)?)" + name + @"\s*,\s*", "$1");
        }

        return rewritten;
    }

    /// <summary>
    /// Each JSX element in <paramref name="text"/> that renders <paramref name="symbol"/>, verbatim:
    /// self-closing ones and ones with a closing tag.
    /// </summary>
    public static IReadOnlyList<string> FindRemovableJsxElements(string text, string symbol)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(symbol))
        {
            return Array.Empty<string>();
        }

        var name = Regex.Escape(symbol.Trim());
        // The lookahead after the name keeps "<BannerItem" from matching "Banner"; attributes
        // cannot hold < or >, and the lazy body ends at the first matching closing tag, so nested
        // same-name elements are cut short.
        var pattern = new Regex(
            "<" + name + @"(?=[\s/>])[^<>]*?/>|<" + name + @"(?=[\s>])[^<>]*?>[\s\S]*?</" + name + @"\s*>",
            RegexOptions.CultureInvariant);
        // Identical elements are reported once.
        return pattern.Matches(text).Select(match => match.Value).Distinct(StringComparer.Ordinal).ToArray();
    }

    private static IEnumerable<string> EnumerateSourceFiles(string workspaceRoot)
    {
        // An explicit stack walks depth-first; files are sorted and children are pushed in
        // descending order so they pop ascending, which keeps the output order stable.
        var pending = new Stack<string>();
        pending.Push(workspaceRoot);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            string[] children;
            string[] files;
            try
            {
                children = Directory.GetDirectories(directory);
                files = Directory.GetFiles(directory);
            }
            catch (IOException)
            {
                // Directories that cannot be listed are skipped together with everything below
                // them.
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var file in files.OrderBy(file => file, StringComparer.Ordinal))
            {
                if (SourceExtensions.Contains(Path.GetExtension(file)))
                {
                    // Yields forward-slash relative paths, the same form as normalized caller
                    // paths.
                    yield return Normalize(Path.GetRelativePath(workspaceRoot, file));
                }
            }

            foreach (var child in children.OrderByDescending(child => child, StringComparer.Ordinal))
            {
                if (!SkippedDirectories.Contains(Path.GetFileName(child)))
                {
                    pending.Push(child);
                }
            }
        }
    }

    /// <summary>
    /// Null becomes empty; "\src\a.ts " becomes "src/a.ts".
    /// </summary>
    private static string Normalize(string? path)
        => (path ?? string.Empty).Replace('\\', '/').Trim().TrimStart('/');
}
